/*
 * Wraps the native library's functions in an instance object that remembers one device handle and
 * forwards each call to the static imports in QuanotraLs2Dll. AddDevice gets the handle from the
 * library and stores it. Config then sends that handle, the connection settings and the current
 * event handlers to the native side. After that, the connection, clear, download and status
 * methods pass the stored handle and their own arguments straight through and return the native
 * result unchanged. Multithread, Detectenable and IndexOf take no handle.
 */
namespace TestNewScale
{
    /// <summary>
    /// Config takes mode as a plain int, so a member here has to be cast; cmUDP then arrives as 0
    /// and cmCOM as 1.
    /// </summary>
    public enum TCommunicationsMode
    {
        cmUDP,
        cmCOM
    };

    /// <summary>
    /// Each of these three callback shapes starts with a uint handle, the same type AddDevice
    /// returns.
    /// </summary>
    public delegate void bkOnprogress(uint handle, int Position, int Max);
    public delegate void bkOnerror(uint handle, int Errid);
    public delegate void bkOncomplete(uint handle,bool flag);
    /// <summary>
    /// Only the imported _DeviceConfig takes this shape, and unlike the others it carries no
    /// handle.
    /// </summary>
    public delegate void bkOnDevice(string value);

    /// <summary>
    /// DownloadFont sends these values as their underlying 32-bit int, so D_Font16x32 arrives as
    /// 0x9903 (39171). The values run without gaps from 0x9901 to 0x9913, skip 0x9914 through
    /// 0x9919, and resume at 0x991a.
    /// </summary>
    public enum tcmdname
    {
        D_Font8x16 = 0x9901,
        D_Font8X24 = 0x9902,
        D_Font16x32 = 0x9903,
        D_ChinFont24x24 = 0x9904, //点阵
        D_ChinFont16x16 = 0x9905,//点阵

        D_Font24x16 = 0x9906,
        D_Font24x24 = 0x9907,
        D_Font16x24 = 0x9908,
        D_Font24x32 = 0x9909,

        D_SenPiZeTbl = 0x990a,
        D_SenPiZeFont = 0x990b,//特征字体
        D_NPYTBL = 0x990c,
        D_TWZYTBL = 0x990d,
        D_LcdLogo = 0x990e,

        D_Font12x24 = 0x990f,
        D_Font24x72 = 0x9910,
        D_Font8H16 = 0x9911,
        D_Font12H24 = 0x9912,
        D_Font8H24 = 0x9913,

        D_Font12L12 = 0x991a,
        D_Font12L8_1 = 0x991b,
        D_Font12L8_2 = 0x991c,
        D_Font5L5 = 0x991d, //特殊英数字体 5X5

        DU_NULL = 0x991e
    }

    public class CommmunicationClass
    {
        /// <summary>
        /// Nothing in this class raises these events; Config hands their delegates to the native
        /// library instead.
        /// </summary>
        public event bkOnprogress Onprogress;
        public event bkOnerror Onerror;
        public event bkOncomplete Oncomplete;

        /// <summary>
        /// This stays 0 until AddDevice runs, so any per-device call made earlier sends handle 0. A
        /// second AddDevice call points every later call at the new handle.
        /// </summary>
        private uint handle = 0;

        public CommmunicationClass()
        {
            

        }
       
        /// <summary>
        /// Keeps the handle and also returns it; Config and every clear, download and status call
        /// read the kept copy.
        /// </summary>
        public uint AddDevice(string machineid)
        {
            


            handle = QuanotraLs2Dll._AddDevice(machineid);

            return handle;
        }

        /// <summary>
        /// Call this after AddDevice, because it sends the stored handle. Each event is read once,
        /// here: the native side gets the delegates subscribed at this moment, or null where there
        /// are none. Handlers added or removed later change only the managed field.
        /// </summary>
        public void Config(string host, string commname, string machineid, int baudrate, int mode)
        {
            

            QuanotraLs2Dll._Config(handle, host, commname, machineid, baudrate, mode, Onprogress, Onerror, Oncomplete);
        }

        /// <summary>
        /// No handle is passed, so this setting is not tied to this instance's device.
        /// </summary>
        public void Multithread(bool mode)
        {
            QuanotraLs2Dll._Multithread(mode);
        }


        /// <summary>
        /// The native call returns a bool that this method discards.
        /// </summary>
        public void Cancel()
        {
            QuanotraLs2Dll._Cancel(handle);
        }

        /// <summary>
        /// This returns a bool rather than a position and uses no handle.
        /// </summary>
        public bool IndexOf(string machineid)
        {
            return QuanotraLs2Dll._IndexOf(machineid);
        }

        public bool Downloadprogramme(string filename)
        {

            return QuanotraLs2Dll._Downloadprogramme(handle, filename);
        }

        public bool Connection()
        {
            return QuanotraLs2Dll._Connection(handle);
        }

        public bool Detectenable(bool t)
        {
            return QuanotraLs2Dll._Detectenable(t);
        }

        /// <summary>
        /// The interop marshaler copies the native text into a managed string; the import explains
        /// how the native buffer is released.
        /// </summary>
        public string GetStatusInfo()
        {
            return QuanotraLs2Dll._GetStatusInfo(handle);
        }

        public bool ClearPLUData()
        {
            return QuanotraLs2Dll._ClearPLUData(handle);
        }

        public bool ClearMessageData()
        {
            return QuanotraLs2Dll._ClearMessageData(handle);
        }

        /// <summary>
        /// Unlike the other methods, this one sends the handle argument it receives, which hides
        /// the stored field, so the caller picks the device.
        /// </summary>
        public bool UploadAccount(uint handle, string totalfile, string itemfile, string payfile)
        {
            return QuanotraLs2Dll._UploadAccount(handle, totalfile, itemfile, payfile);
                      
        }

        
        /// <summary>
        /// index is forwarded as an int without any check here.
        /// </summary>
        public bool DownloadLabelFormat(int index, string filename)
        {
            return QuanotraLs2Dll._DownloadLabelFormat(handle, index,filename);
           
        }

        public bool DownloadLabelBakMap(int index, string filename)
        {
            return QuanotraLs2Dll._DownloadLabelBakMap(handle, index, filename);
            
        }

        /// <summary>
        /// The native entry behind this method is _DownloadPLUData.
        /// </summary>
        public bool Downloadplu(string filename)
        {
            return QuanotraLs2Dll._DownloadPLUData(handle, filename);
           
        }

        /// <summary>
        /// Each Download method from here to the end is a one-line pass-through of the stored
        /// handle and a file path that returns the native success flag.
        /// </summary>
        public bool DownloadHotKey(string filename)
        {
            return QuanotraLs2Dll._DownloadHotkey(handle, filename);
         
        }

        public bool DownloadDepartment(string filename)
        {
            return QuanotraLs2Dll._DownloadDepartment(handle, filename);
                       
            
        }

        public bool DownloadGroup(string filename)
        {
            return QuanotraLs2Dll._DownloadGroup(handle, filename);
           
        }

        public bool DownloadDiscount(string filename)
        {
            return QuanotraLs2Dll._DownloadDiscount(handle, filename);
        
        }

        public bool DownloadOrigin(string filename)
        {
            return QuanotraLs2Dll._DownloadOrigin(handle, filename);
                      
        }



        public bool DownloadSystem(string filename)
        {
            return QuanotraLs2Dll._DownloadSystem(handle, filename);
           
        }


        public bool DownloadCustomBarcode(string filename)
        {
            return QuanotraLs2Dll._DownloadCustomBarcode(handle, filename);
            
        }

        public bool DownloadIngredients(string filename)
        {
            return QuanotraLs2Dll._DownloadIngredients(handle, filename);
            
        }

        public bool DownloadTextmessage(string filename)
        {
            return QuanotraLs2Dll._DownloadTextmessage(handle, filename);
            
        }


        public bool DownloadSalemessage(string filename)
        {
            return QuanotraLs2Dll._DownloadSalemessage(handle, filename);
           

        }

        public bool DownloadTaretbl(string filename)
        {
            return QuanotraLs2Dll._DownloadTaretbl(handle, filename);

        }


        public bool DownloadTraceability(string filename)
        {
            return QuanotraLs2Dll._DownloadTraceability(handle, filename);

        }


        public bool DownloadCuttinghall(string filename)
        {
            return QuanotraLs2Dll._DownloadCuttinghall(handle, filename);

        }


        public bool DownloadSlaughterHouse(string filename)
        {

            return QuanotraLs2Dll._DownloadSlaughterHouse(handle, filename);
        }




        public bool DownloadCountry(string filename)
        {
            return QuanotraLs2Dll._DownloadCountry(handle, filename);

        }



        public bool DownloadWeightUnit(string filename)
        {
            return QuanotraLs2Dll._DownloadWeightUnit(handle, filename);

        }

        
        public bool DownloadNutrition(string filename)
        {
            return QuanotraLs2Dll._DownloadNutrition(handle, filename);

        }


        public bool DownloadNutritionInfo(string filename)
        {
            return QuanotraLs2Dll._DownloadNutritionInfo(handle, filename);
        }


        public bool DownloadAdvertising(string filename)
        {
            return QuanotraLs2Dll._DownloadAdvertising(handle, filename);
        }



        /// <summary>
        /// cmd picks the font by its tcmdname code; for example, D_Font5L5 sends 0x991d.
        /// </summary>
        public bool DownloadFont(tcmdname cmd, string filename)
        {
            return QuanotraLs2Dll._DownloadFont(handle, cmd, filename);
           
        }


    }
}
