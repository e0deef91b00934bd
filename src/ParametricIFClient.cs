using System;
using System.Runtime.InteropServices;

namespace SwFemtetAddIn
{
    /// <summary>
    /// Femtet の ParametricIF.dll を呼び出すクライアント
    /// </summary>
    public class ParametricIFClient : IDisposable
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32")]
        static extern bool FreeLibrary(IntPtr hModule);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint UIntFunc();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool BoolFunc();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool BoolUIntFunc(uint value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool BoolBoolFunc(bool value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate bool BoolStringFunc(string value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr PtrFunc();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void VoidFunc();

        private IntPtr hModule = IntPtr.Zero;

        /// <summary>
        /// ParametricIF.dll をロードする
        /// </summary>
        /// <param name="dllPath"></param>
        /// <returns></returns>
        public bool Load(string dllPath)
        {
            hModule = LoadLibrary(dllPath);
            return hModule != IntPtr.Zero;
        }

        /// <summary>
        /// ParametricIF.dll を解放する
        /// </summary>
        public void Dispose()
        {
            if (hModule != IntPtr.Zero)
            {
                FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
        }

        // Looks up the export of the given name on every call; the library stays loaded until Dispose.
        private T GetExport<T>(string name) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(hModule, name), typeof(T)) as T;
        }

        /// <summary>
        /// どのクライアントとも紐づいていない Femtet のプロセスIDを取得する (なければ 0)
        /// </summary>
        public uint FindFreeFemtet() => GetExport<UIntFunc>("FindFreeFemtet")();

        /// <summary>
        /// 指定プロセスIDの Femtet と紐づける
        /// </summary>
        public bool SetCurrentFemtet(uint pid) => GetExport<BoolUIntFunc>("SetCurrentFemtet")(pid);

        /// <summary>
        /// 指定プロセスIDの Femtet との紐づけを解放する
        /// </summary>
        public bool SetFemtetFree(uint pid) => GetExport<BoolUIntFunc>("SetFemtetFree")(pid);

        /// <summary>
        /// 紐づいている Femtet のウィンドウハンドルを取得する (なければ IntPtr.Zero)
        /// </summary>
        public IntPtr GetCurrentHWnd() => GetExport<PtrFunc>("GetCurrentHWnd")();

        /// <summary>
        /// 開いているプロジェクトのファイルパスを取得する (なければ空文字)
        /// </summary>
        public string GetProjectFilePath() => Marshal.PtrToStringAnsi(GetExport<PtrFunc>("GetProjectFilePath")());

        /// <summary>
        /// 開いているプロジェクトのフォルダを取得する (なければ空文字)
        /// </summary>
        public string GetProjectPath() => Marshal.PtrToStringAnsi(GetExport<PtrFunc>("GetProjectPath")());

        /// <summary>
        /// 新規プロジェクトを開く
        /// </summary>
        public bool OpenNewProject() => GetExport<BoolFunc>("OpenNewProject")();

        /// <summary>
        /// 既存のプロジェクトを開く
        /// </summary>
        public bool LoadProject(string prjPath) => GetExport<BoolStringFunc>("LoadProject")(prjPath);

        /// <summary>
        /// モデルの履歴を再実行する
        /// </summary>
        public bool ReExecuteHistory() => GetExport<BoolFunc>("ReExecuteHistory")();

        /// <summary>
        /// 解析条件を初期化する
        /// </summary>
        public bool Internal_InitDefaultAnalysisSettings() => GetExport<BoolFunc>("Internal_InitDefaultAnalysisSettings")();

        /// <summary>
        /// 新規モデルを作成する
        /// </summary>
        public bool Internal_CreateNewModel(bool flag) => GetExport<BoolBoolFunc>("Internal_CreateNewModel")(flag);

        /// <summary>
        /// XTファイルのボディをインポートする
        /// </summary>
        public bool Internal_ImportSolidWorksBody(string xtPath) => GetExport<BoolStringFunc>("Internal_ImportSolidWorksBody")(xtPath);

        /// <summary>
        /// 履歴の最後にインポートしたXTファイルのパスを取得する
        /// </summary>
        public string Internal_GetLastXTPath() => Marshal.PtrToStringAnsi(GetExport<PtrFunc>("Internal_GetLastXTPath")());

        /// <summary>
        /// 最後のエラーメッセージを取得する
        /// </summary>
        public string GetLastErrorMsg() => Marshal.PtrToStringAnsi(GetExport<PtrFunc>("GetLastErrorMsg")());

        /// <summary>
        /// Femtet のウィンドウをアクティブにする
        /// </summary>
        public void ActivateGaudiWindow() => GetExport<VoidFunc>("ActivateGaudiWindow")();

        /// <summary>
        /// Femtet のウィンドウを再描画する
        /// </summary>
        public void RedrawCurrentWindow() => GetExport<VoidFunc>("RedrawCurrentWindow")();
    }
}
