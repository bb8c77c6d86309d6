/*
 * Declares entry points of QuanotraLS2.dll as static extern methods, each bound by EntryPoint to
 * an export of the same name. Every declaration uses default marshaling and the Winapi calling
 * convention. Strings go out as ANSI char pointers, bool as a four-byte Windows BOOL, tcmdname as
 * its 32-bit value, and delegates as unmanaged function pointers. The runtime loads the DLL on the
 * first call to any of these methods, so a missing file surfaces then as DllNotFoundException.
 */
using System.Runtime.InteropServices;

namespace TestNewScale
{
    public class QuanotraLs2Dll
    {
        /// <summary>
        /// No path is given, so the runtime's normal library search has to find the file.
        /// </summary>
        private const string dllname = "QuanotraLS2.dll";

        /// <summary>
        /// The uint returned here is what the per-device imports below take as their first
        /// argument.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_AddDevice")]
        public static extern uint _AddDevice(string machineid);

        /// <summary>
        /// The delegate becomes a native function pointer. The marshaler does not keep the delegate
        /// alive, so a caller has to hold a reference for as long as the library may call it.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_DeviceConfig")]
        public static extern void _DeviceConfig(bkOnDevice bkondevice);

        /// <summary>
        /// The arguments are fixed in this order: handle, four connection values, then the three
        /// callbacks, which become function pointers at call time. A null delegate passes as a null
        /// pointer.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_Config")]
        public static extern void _Config(uint handle, string host, string commname, string machineid,int baudrate,int mode, bkOnprogress bko,bkOnerror bkerror,bkOncomplete bkcomplete);



        /// <summary>
        /// bool goes out as a four-byte BOOL, so true arrives as 1 and false as 0.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_Multithread")]
        public static extern void _Multithread(bool mode);

        /// <summary>
        /// A nonzero BOOL coming back from native code reads as true.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_Cancel")]
        public static extern bool _Cancel(uint handle);

        [DllImport(dllname, EntryPoint = "_IndexOf")]
        public static extern bool _IndexOf(string machineid);

        [DllImport(dllname, EntryPoint = "_Downloadprogramme")]
        public static extern bool _Downloadprogramme(uint handle, string filename);

        /// <summary>
        /// This takes three file names in the order total, item, pay, each as an ANSI string.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_UploadAccount")]
        public static extern bool _UploadAccount(uint handle, string totalfile, string itemfile, string payfile);

        [DllImport(dllname, EntryPoint = "_Connection")]
        public static extern bool _Connection(uint handle);

        [DllImport(dllname, EntryPoint = "_Detectenable")]
        public static extern bool _Detectenable(bool t);

        /// <summary>
        /// It takes a handle and one path, the same shape as the single-file download imports.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_BackUp")]
        public static extern bool _BackUp(uint handle, string filename);

        /// <summary>
        /// In the label imports, index comes between the handle and the file name.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_DownloadLabelFormat")]
        public static extern bool _DownloadLabelFormat(uint handle, int index, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadLabelBakMap")]
        public static extern bool _DownloadLabelBakMap(uint handle, int index, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadLabelBakMapData")]
        public static extern bool _DownloadLabelBakMapData(uint handle, int index, string filename);

        [DllImport(dllname, EntryPoint = "_UploadLabelBakMapData")]
        public static extern bool _UploadLabelBakMapData(uint handle,int index, string filename);


        /// <summary>
        /// The marshaler copies a returned string into a managed string and then frees the native
        /// buffer with CoTaskMemFree, so the library must allocate it in a way that call accepts.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_UploadLabelMap")]
        public static extern string _UploadLabelMap(uint handle);




        /// <summary>
        /// The Download imports from here to _DownloadAdvertising share one shape: handle, ANSI
        /// path, BOOL result.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_DownloadSystem")]
        public static extern bool _DownloadSystem(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadCustomBarcode")]
        public static extern bool _DownloadCustomBarcode(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadIngredients")]
        public static extern bool _DownloadIngredients(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadHotkey")]
        public static extern bool _DownloadHotkey(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadTextmessage")]
        public static extern bool _DownloadTextmessage(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadSalemessage")]
        public static extern bool _DownloadSalemessage(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadTaretbl")]
        public static extern bool _DownloadTaretbl(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadTraceability")]
        public static extern bool _DownloadTraceability(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadOrigin")]
        public static extern bool _DownloadOrigin(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadCuttinghall")]
        public static extern bool _DownloadCuttinghall(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadSlaughterHouse")]
        public static extern bool _DownloadSlaughterHouse(uint handle, string filename);



        [DllImport(dllname, EntryPoint = "_DownloadCountry")]
        public static extern bool _DownloadCountry(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadGroup")]
        public static extern bool _DownloadGroup(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadDepartment")]
        public static extern bool _DownloadDepartment(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadWeightUnit")]
        public static extern bool _DownloadWeightUnit(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadDiscount")]
        public static extern bool _DownloadDiscount(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_DownloadPLUData")]
        public static extern bool _DownloadPLUData(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadNutrition")]
        public static extern bool _DownloadNutrition(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadNutritionInfo")]
        public static extern bool _DownloadNutritionInfo(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_DownloadAdvertising")]
        public static extern bool _DownloadAdvertising(uint handle, string filename);

        /// <summary>
        /// The clear imports take only the handle.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_ClearPLUData")]
        public static extern bool _ClearPLUData(uint handle);


        [DllImport(dllname, EntryPoint = "_ClearMessageData")]
        public static extern bool _ClearMessageData(uint handle);



        
        /// <summary>
        /// The tcmdname value goes out as its int; for example, D_Font24x72 arrives as 0x9910.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_DownloadFont")]
        public static extern bool _DownloadFont(uint handle, tcmdname cmd, string filename);
        /// <summary>
        /// The same string-return rule as _UploadLabelMap applies here.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_GetStatusInfo")]
        public static extern string _GetStatusInfo(uint handle);



        /// <summary>
        /// Every Upload import from here down has a Download import with the same suffix and the
        /// same handle-and-path parameters, and also returns a BOOL.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_UploadSystem")]
        public static extern bool _UploadSystem(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadCustomBarcode")]
        public static extern bool _UploadCustomBarcode(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadIngredients")]
        public static extern bool _UploadIngredients(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadHotkey")]
        public static extern bool _UploadHotkey(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadTextmessage")]
        public static extern bool _UploadTextmessage(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadSalemessage")]
        public static extern bool _UploadSalemessage(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadTaretbl")]
        public static extern bool _UploadTaretbl(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadTraceability")]
        public static extern bool _UploadTraceability(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadOrigin")]
        public static extern bool _UploadOrigin(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadCuttinghall")]
        public static extern bool _UploadCuttinghall(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadSlaughterHouse")]
        public static extern bool _UploadSlaughterHouse(uint handle, string filename);



        [DllImport(dllname, EntryPoint = "_UploadCountry")]
        public static extern bool _UploadCountry(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadGroup")]
        public static extern bool _UploadGroup(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadDepartment")]
        public static extern bool _UploadDepartment(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadDiscount")]
        public static extern bool _UploadDiscount(uint handle, string filename);


        [DllImport(dllname, EntryPoint = "_UploadPLUData")]
        public static extern bool _UploadPLUData(uint handle, string filename);

        [DllImport(dllname, EntryPoint = "_UploadNutrition")]
        public static extern bool _UploadNutrition(uint handle, string filename);

        /// <summary>
        /// _UploadNutrition and _UploadNutritionInfo are separate exports, like their download
        /// counterparts.
        /// </summary>
        [DllImport(dllname, EntryPoint = "_UploadNutritionInfo")]
        public static extern bool _UploadNutritionInfo(uint handle, string filename);

        
    }
}
