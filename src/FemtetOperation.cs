/*
 * Drives a Femtet process through a lazily loaded ParametricIFClient. The install folder comes
 * from a registry value, a free instance is found or the executable is launched, and the chosen
 * instance is bound by its process id. FemtetProcID is the shared binding state, and zero means
 * unbound. Most methods check that the bound process is alive, clear the id if it is not, and
 * re-select it on the client. Load needs a live binding made beforehand, for example by
 * AutoExecuteFemtet, while SpecifyFemtetProject and GetFemtetProjectAndXTPath prepare the project
 * and .x_t paths that Load can be given.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.ExceptionServices;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SwFemtetAddIn
{
    /// <summary>
    /// Per-instance state is the client, the bound process id and the project fields; the static
    /// PARAM_IF_DLL_PATH is shared by all instances and is rewritten by each constructor.
    /// </summary>
    public class FemtetOperation : IDisposable
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window; ForegroundWindow sends it
        /// only when IsIconic reports the window as minimized.
        /// </summary>
        const int SW_RESTORE = 9;

        public const string PARAM_IF_DLL_NAME = "ParametricIF.dll";
        public const string FEMTETMACRO_CLSID = "{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}";
        public const string FEMTETMACRO_REG_KEY = "TypeLib\\{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}";
        /// <summary>
        /// The default value under this key is read as the full path of a file. The folder holding
        /// that file is taken as the install directory, where Femtet.exe and ParametricIF.dll are
        /// looked for, and the file's version is what CheckFemtetVersion compares.
        /// </summary>
        public const string FEMTETMACRO_WIN64_PATH_KEY = "TypeLib\\{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}\\1.0\\0\\win64";
        public const string FEMTET_EXE_NAME = "Femtet.exe";
        public const string FEMTET_PROJECT_EXTENSION = ".femprj";
        public const string FEMTET_DEFAULT_PROJECT_DIR_NAME = "Femtet";
        public const string XT_FILE_EXETNSION = ".x_t";
        public const string FEMTET_MRUPROJECT_KEY = "Software\\Murata Software\\Femtet2014\\Femtet\\MruProject";

        /// <summary>
        /// Minimum major.minor checked by CheckFemtetVersion against that file's version; because
        /// these are public static, a caller can change them before checking.
        /// </summary>
        public static int REQUIRED_FEMTET_VERSION = 2014;
        public static int REQUIRED_FEMTET_MINOR_VERSION = 0;
        /// <summary>
        /// Set by every constructor to the install directory plus ParametricIF.dll; if the
        /// directory cannot be found, it becomes the bare file name.
        /// </summary>
        public static string PARAM_IF_DLL_PATH = "";

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32")]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Set once by Dispose(bool) and checked by ThrowIfDisposed.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Last failure text. Many operations clear it on entry, so it only describes the most
        /// recent call that returned false.
        /// </summary>
        public string ErrMsg { get; set; }

        /// <summary>
        /// Stage label that Load updates before each step, so after a failure or a rethrown
        /// exception it names the step that was running.
        /// </summary>
        public string ProcessMsg { get; set; }

        /// <summary>
        /// Process id of the bound instance; 0 means there is no binding.
        /// </summary>
        public int FemtetProcID { get; set; }

        /// <summary>
        /// While IsCreateNewFemtetProj is true, this holds the new project's directory as reported
        /// by SetNewProjectPath; GetFemtetProjectAndXTPath joins it with FemtetProjFileName.
        /// </summary>
        public string FemtetProjPathWithoutFileName { get; set; }

        /// <summary>
        /// Holds a bare file name while a new project is pending. After a successful Load of a new
        /// project it becomes the full prjPath, which the existing-project branch of
        /// GetFemtetProjectAndXTPath treats as a complete path.
        /// </summary>
        public string FemtetProjFileName { get; set; }

        /// <summary>
        /// Chooses the branch in Load and GetFemtetProjectAndXTPath: true opens or reuses a new
        /// project with default analysis settings, false reuses the existing project file. Load
        /// sets it to false after a successful import.
        /// </summary>
        public bool IsCreateNewFemtetProj { get; set; }

        public bool IsCancelButton { get; set; }

        private static bool IsValidHwnd(IntPtr hwnd) => hwnd != IntPtr.Zero;

        /// <summary>
        /// A pid counts as alive only if the process exists, has not exited, and has a name equal
        /// to the constant whose value is Femtet, so a reused id now held by another program counts
        /// as dead. Any lookup error, including an id with no process, also yields false.
        /// </summary>
        private bool IsFemtetProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    if (p.HasExited) return false;
                    // 名前でもう一度確認 (流用PID衝突対策)
                    return string.Equals(p.ProcessName, FEMTET_DEFAULT_PROJECT_DIR_NAME, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Only forgets the id. The instance is not freed here; ReleaseFemtet frees it before
        /// calling this.
        /// </summary>
        private void ResetBinding()
        {
            FemtetProcID = 0;
        }

        /// <summary>
        /// Polls until the client reports a free instance it can switch to, then stores that id and
        /// returns true. A live binding is left as is and a dead one is cleared, but the search
        /// runs on every pass either way, so a success may replace the id. Example: timeoutMs 15000
        /// with intervalMs 200 gives passes at elapsed 0, 200, …, 15000, which is 76 passes and
        /// about 15.2 s of sleeping before false is returned.
        /// </summary>
        private bool WaitForMacroReady(int timeoutMs, int intervalMs)
        {
            var elapsedMs = 0;
            while (elapsedMs <= timeoutMs)
            {
                try
                {
                    // ① 既存バインド生存チェック
                    if (FemtetProcID > 0)
                    {
                        if (IsFemtetProcessAlive(FemtetProcID))
                        {
                            // すでに有効 → 後続処理(Hwnd取得)のみ
                        }
                        else
                        {
                            ResetBinding();
                        }
                    }

                    // ② まだ無効なら再探索
                    uint pid = 0;
                    // An error from FindFreeFemtet counts as finding no instance in this pass.
                    try
                    {
                        pid = myFem.FindFreeFemtet();
                    }
                    catch
                    {
                        pid = 0;
                    }

                    if (pid != 0)
                    {
                        // バインド確立
                        if (myFem.SetCurrentFemtet(pid))
                        {
                            // The id is stored only after the client has accepted it as current,
                            // so here the field and the client's selection agree.
                            FemtetProcID = (int)pid;
                            return true;
                        }
                    }
                }
                catch
                {
                    // 次ループ
                }

                // Sleeps only after a failed pass. The elapsed count adds up sleeps only, not the
                // time spent in client calls, so the real wait can be longer than timeoutMs.
                Thread.Sleep(intervalMs);
                elapsedMs += intervalMs;
            }
            return false;
        }

        /// <summary>
        /// Created on first use by EnsureParametricClientLoaded and reused afterwards; null means
        /// it is not loaded yet or the last load failed.
        /// </summary>
        private ParametricIFClient myFem = null;

        /// <summary>
        /// Does not load the client or contact Femtet. It only resets the project fields and
        /// recomputes the static DLL path from the registry, and that lookup also sets ErrMsg if
        /// the install is not found.
        /// </summary>
        public FemtetOperation()
        {
            myFem = null;
            ErrMsg = string.Empty;
            FemtetProcID = 0;

            InitializePath();
            PARAM_IF_DLL_PATH = GetParametricIFDllPath();
        }

        /// <summary>
        /// The finalizer frees the binding but does not dispose the client. Exceptions are
        /// swallowed because an exception escaping a finalizer terminates the process.
        /// </summary>
        ~FemtetOperation()
        {
            try { ReleaseFemtet(); } catch { }
            myFem = null;
        }

        // IDisposable 実装
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from calling ReleaseFemtet again after
            // an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once. Only the disposing path touches the client, and
        /// ReleaseFemtet runs first so the instance is freed while the client still exists.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                try { ReleaseFemtet(); } catch { }
                if (myFem != null) { try { myFem.Dispose(); } catch { } myFem = null; }
            }
            _disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(FemtetOperation));
        }

        /// <summary>
        /// True when the 64-bit type library key has a default value. If the key exists without
        /// that value, the result is false and errMsg stays empty.
        /// </summary>
        public static bool IsEnableFemtetMacro(ref string errMsg)
        {
            if (GetClassesRootRegistry(
                    FEMTETMACRO_WIN64_PATH_KEY,
                    string.Empty,
                    ref errMsg
                ) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// HKEY_CLASSES_ROOT のレジストリ値を取得する
        /// </summary>
        /// <param name="regKey"></param>
        /// <param name="regSubKey"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public static object GetClassesRootRegistry(
            string regKey,
            string regSubKey,
            ref string errMsg
        )
        {
            // regSubKey is the value name, and an empty string reads the key's default value. An
            // absent key returns null with "Registry key not found."; an existing key without that
            // value returns null with an empty errMsg; any exception returns null with its text in
            // errMsg.
            errMsg = string.Empty;
            try
            {
                // Openするサブキーへのアクセス許可設定
                RegistryKey OpenKey = Registry.ClassesRoot.OpenSubKey(regKey);
                if (OpenKey == null)
                {
                    errMsg = "Registry key not found.";
                    return null;
                }
                object oRtn = OpenKey.GetValue(regSubKey);

                OpenKey.Close();
                return oRtn;
            }
            catch (ArgumentNullException ae)
            {
                errMsg = ae.ToString();
                return null;
            }
            catch (ObjectDisposedException oe)
            {
                errMsg = oe.ToString();
                return null;
            }
            catch (SecurityException se)
            {
                errMsg = se.ToString();
                return null;
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// Reads every value under an HKEY_LOCAL_MACHINE key. The names are returned, and each
        /// value is stored in values at the same index, so names[1] pairs with values[1]. A missing
        /// key returns null and leaves values as an empty array; an exception also returns null,
        /// with errMsg set.
        /// </summary>
        public static string[] GetLocalMachineValNames(
            string regKey,
            ref string errMsg,
            out object[] values
        )
        {
            errMsg = string.Empty;
            values = new object[0];
            try
            {
                // Openするサブキーへのアクセス許可設定
                RegistryKey OpenKey = Registry.LocalMachine.OpenSubKey(regKey);
                if (OpenKey == null)
                {
                    errMsg = "Registry key not found.";
                    return null;
                }

                string[] retNames = OpenKey.GetValueNames();
                values = new object[retNames.Length];
                int i = 0;
                foreach (string retName in retNames)
                {
                    values[i] = OpenKey.GetValue(retName);
                    i++;
                }
                OpenKey.Close();
                return retNames;
            }
            catch (ArgumentNullException ae)
            {
                errMsg = ae.ToString();
                return null;
            }
            catch (ObjectDisposedException oe)
            {
                errMsg = oe.ToString();
                return null;
            }
            catch (SecurityException se)
            {
                errMsg = se.ToString();
                return null;
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// インスタンスを生成する
        /// </summary>
        /// <returns></returns>
        public static FemtetOperation CreateInstance()
        {
            return new FemtetOperation();
        }

        /// <summary>
        /// 各種変数の初期化を行う
        /// </summary>
        public void InitializePath()
        {
            // Returns to the new-project state with no path chosen, so SpecifyFemtetProject next
            // sees an empty file name and opens a new project.
            ThrowIfDisposed();
            FemtetProjPathWithoutFileName = string.Empty;
            FemtetProjFileName = string.Empty;
            IsCreateNewFemtetProj = true;
        }

        /// <summary>
        /// ParametricIFClient がロード済みでない場合に初期化する
        /// </summary>
        /// <param name="dllPath"></param>
        /// <returns></returns>
        private bool EnsureParametricClientLoaded(string dllPath)
        {
            // A client that fails to load is dropped, so every later call retries the load; a
            // loaded client is reused as is.
            ThrowIfDisposed();
            if (myFem == null)
            {
                myFem = new ParametricIFClient();
                if (!myFem.Load(dllPath))
                {
                    myFem = null;
                    ErrMsg = "ParametricIF.dllのロードに失敗しました";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Femtet に形状を反映する
        /// </summary>
        /// <param name="prjPath"></param>
        /// <param name="xtPath"></param>
        /// <param name="isRefresh"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        public bool Load(string prjPath, string xtPath, bool isRefresh)
        {
            // Steps run in this order: load the client, confirm the binding, then either refresh
            // the open project or prepare a project and import the .x_t file. Any client failure
            // returns false with ErrMsg set; exceptions from the client propagate to the caller.
            ThrowIfDisposed();
            ErrMsg = string.Empty;
            ProcessMsg = string.Empty;

            try
            {
                ProcessMsg = @"New Femtet Instance";
                if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
                {
                    return false;
                }

                ProcessMsg = @"Get Femtet hWnd";
                // Re-selects the bound instance so the calls that follow go to it; a dead id is
                // cleared, which makes the next check fail.
                if (FemtetProcID != 0)
                {
                    // 既存バインドが死んでいたらクリア
                    if (!IsFemtetProcessAlive(FemtetProcID)) { ResetBinding(); }
                    else { myFem.SetCurrentFemtet((uint)FemtetProcID); }
                }
                // Requires a live binding made earlier. With FemtetProcID at 0 this returns false
                // even if the client has a window handle.
                if (!(IsValidHwnd(myFem.GetCurrentHWnd()) && FemtetProcID != 0) || !IsFemtetProcessAlive(FemtetProcID))
                {
                    ErrMsg = "Load:Femtetのハンドル(hWnd)が取得できません";
                    return false;
                }

                // 既存のプロジェクトを上書きする
                if (isRefresh)
                {
                    // Femtetでプロジェクトが開けるかどうか判定する
                    if (myFem.GetProjectFilePath() != string.Empty)
                    {
                        // Refresh applies only when a project is already open. The history is
                        // re-executed if a project path exists, and Load returns true without
                        // importing xtPath or changing IsCreateNewFemtetProj. With no project
                        // open, a refresh request falls through to the normal path.
                        ProcessMsg = @"Reflesh Model";
                        if (myFem.GetProjectPath() != string.Empty)
                        {
                            if (!myFem.ReExecuteHistory())
                            {
                                ErrMsg = myFem.GetLastErrorMsg();
                                return false;
                            }
                        }
                        return true;
                    }
                }

                // New-project branch: a project already open in the instance is reused, otherwise
                // a new one is opened, and the analysis settings are then reset to defaults before
                // the import.
                if (IsCreateNewFemtetProj)
                {
                    if (myFem.GetProjectFilePath() == string.Empty)
                    {
                        ProcessMsg = @"Open New Project (Auto)";
                        if (!myFem.OpenNewProject())
                        {
                            ErrMsg = "新規プロジェクト作成に失敗しました: " + myFem.GetLastErrorMsg();
                            return false;
                        }
                    }

                    // 解析条件を初期化
                    ProcessMsg = @"Default Analysis Settings";
                    if (!myFem.Internal_InitDefaultAnalysisSettings())
                    {
                        ErrMsg = "解析条件の設定に失敗しました: " + myFem.GetLastErrorMsg();
                        return false;
                    }
                }
                else
                {
                    // Existing-project branch: prjPath is loaded only when nothing is open, so an
                    // instance that already has a project keeps it. A new model is then created in
                    // that project.
                    if (myFem.GetProjectFilePath() == string.Empty)
                    {
                        ProcessMsg = @"Load Femtet Project";
                        if (!myFem.LoadProject(prjPath))
                        {
                            ErrMsg = myFem.GetLastErrorMsg();
                            return false;
                        }
                    }
                    ProcessMsg = @"New Model";
                    if (!myFem.Internal_CreateNewModel(false))
                    {
                        ErrMsg = myFem.GetLastErrorMsg();
                        return false;
                    }
                }

                ProcessMsg = @"Import SolidWorks Model";
                // The file is checked before the client is called, so a missing file gives a clear
                // message instead of an import error; null and whitespace-only paths are rejected
                // as well.
                if (string.IsNullOrWhiteSpace(xtPath) || !File.Exists(xtPath))
                {
                    ErrMsg = "インポート対象のXTファイルが存在しません: " + xtPath;
                    return false;
                }
                if (!myFem.Internal_ImportSolidWorksBody(xtPath))
                {
                    // エラーメッセージは GetLastErrorMsg()
                    ErrMsg = "SolidWorksモデルインポート失敗: " + myFem.GetLastErrorMsg();
                    return false;
                }
            }
            catch (Exception)
            {
                throw;
            }

            // After the first successful import into a new project, prjPath is remembered as the
            // full project path, and later Loads take the existing-project branch.
            if (IsCreateNewFemtetProj)
            {
                FemtetProjFileName = prjPath;
                IsCreateNewFemtetProj = false;
            }
            return true;
        }

        /// <summary>
        /// Femtetと紐づいていなければ、Femtetを起動する
        /// </summary>
        /// <returns></returns>
        public bool AutoExecuteFemtet()
        {
            // Tries, in order, the current binding, then any free instance the client finds, then
            // launching the executable and polling for up to 15 s. The first two return true only
            // with a live binding and a non-zero window handle.
            ThrowIfDisposed();
            ErrMsg = string.Empty;
            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false;
            }

            // 既に紐づいている場合
            if (FemtetProcID != 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    if (myFem.SetCurrentFemtet((uint)FemtetProcID))
                    {
                        if (IsValidHwnd(myFem.GetCurrentHWnd())) return true;
                    }
                }
                else
                {
                    // プロセス死亡 → クリア
                    ResetBinding();
                }
            }

            // 既存バインドが死んでいた場合もここに来るので、再確認
            if (FemtetProcID != 0 && IsFemtetProcessAlive(FemtetProcID) && IsValidHwnd(myFem.GetCurrentHWnd()))
            {
                return true;
            }

            // An exception here is recorded in ErrMsg but does not stop the launch fallback;
            // ExecuteFemtet clears ErrMsg again if it runs.
            uint id = 0;
            try
            {
                id = myFem.FindFreeFemtet();
            }
            catch (Exception ex)
            {
                ErrMsg = "FindFreeFemtet失敗: " + ex.Message;
                id = 0;
            }
            if (id != 0)
            {
                if (myFem.SetCurrentFemtet(id))
                {
                    // The id is kept even when no window handle is available yet; the launch path
                    // below then replaces it.
                    FemtetProcID = (int)id;
                    if (IsValidHwnd(myFem.GetCurrentHWnd())) return true;
                }
            }

            // Femtet の実行
            if (!ExecuteFemtet())
            {
                // ErrMsg は ExecuteFemtet側参照
                return false;
            }
            else if (FemtetProcID == 0)
            {
                // A launched process id is required before polling starts, and WaitForMacroReady
                // may then bind to whichever free instance the client reports.
                return false;
            }
            else if (!WaitForMacroReady(15000, 200))
            {
                ErrMsg = "AutoExecute:Femtetのハンドル(hWnd)が取得できません";
                return false;
            }

            // ここまで来たら後続処理成功
            return true;
        }

        /// <summary>
        /// Derives the install directory from the registry value by dropping the last path segment
        /// and keeping a trailing separator, so C:\A\B\file gives C:\A\B\. If the key, the value or
        /// the file is missing, it returns an empty string with ErrMsg set.
        /// </summary>
        private string GetFemtetDirPath()
        {
            ErrMsg = string.Empty;
            string errMsg = string.Empty;

            // Femtetのマクロファイルがあるかどうか確認する
            object regKey = GetClassesRootRegistry(FEMTETMACRO_WIN64_PATH_KEY, string.Empty, ref errMsg);
            if (regKey == null)
            {
                // Femtetのマクロファイルがない時 = Femtetがインストールされていない->Errorを返す
                ErrMsg = errMsg;
                return string.Empty;
            }
            string fullMacroFile = regKey.ToString();
            if (fullMacroFile == null || fullMacroFile.Trim().Length == 0 ||
                !File.Exists(fullMacroFile))
            {
                ErrMsg = "Femtet Macro is not found.";
                return string.Empty;
            }
            StringBuilder path = new StringBuilder();
            // Splitting on the separator and re-joining every piece but the last yields the
            // directory; a value with no separator at all gives an empty string.
            string[] strs = fullMacroFile.Split(Path.DirectorySeparatorChar);
            if (strs.Length < 1)
            {
                ErrMsg = "Femtet Macro path is wrong.";
                return string.Empty;
            }
            int i;
            int loop = strs.Length - 1;
            for (i = 0; i < loop; i++)
            {
                path.Append(strs[i]);
                path.Append(Path.DirectorySeparatorChar);
            }
            return path.ToString();
        }

        /// <summary>
        /// Femtetのパスを取得する
        /// </summary>
        /// <returns></returns>
        protected string GetFemtetPath()
        {
            // The directory is not checked for emptiness here; if it was not found, the result is
            // just the bare executable name.
            StringBuilder path = new StringBuilder();
            path.Append(GetFemtetDirPath());
            path.Append(FEMTET_EXE_NAME);
            return path.ToString();
        }

        /// <summary>
        /// Femtetを実行する
        /// </summary>
        /// <returns></returns>
        protected bool ExecuteFemtet()
        {
            // On success FemtetProcID holds the new process id, set by ExecuteProcess. The call
            // returns once the process is idle for input, which is not the same as its macro
            // interface being ready.
            ThrowIfDisposed();
            ErrMsg = string.Empty;
            string femtetPath = GetFemtetPath();
            if (femtetPath == string.Empty)
            {
                ErrMsg = "Femtet.exe can not execute";
                return false;
            }
            if (!ExecuteProcess(femtetPath, ""))
            {
                // ErrMsg has already been set in ExecuteProcess
                return false;
            }
            return true;
        }

        /// <summary>
        /// アプリケーションを指定パスから実行する
        /// </summary>
        /// <param name="commandPath"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        protected bool ExecuteProcess(string commandPath, string args = "")
        {
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            // Cleared first so that every failure leaves the object unbound.
            FemtetProcID = 0;

            ProcessStartInfo prcStartInfo = new ProcessStartInfo();
            prcStartInfo.FileName = commandPath;
            prcStartInfo.Arguments = args;
            prcStartInfo.CreateNoWindow = true;
            prcStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // With UseShellExecute false, the file is started directly as an executable, and
            // CreateNoWindow only has an effect in this mode.
            prcStartInfo.UseShellExecute = false;
            Process prc = null;
            try
            {
                prc = Process.Start(prcStartInfo);
                // Blocks with no timeout until the new process's message loop is idle. A process
                // without a GUI makes this throw InvalidOperationException, which the handler
                // below turns into false.
                prc.WaitForInputIdle();
                FemtetProcID = prc.Id;
                return true;
            }
            catch (ObjectDisposedException oe)
            {
                ErrMsg = oe.ToString();
                return false;
            }
            catch (InvalidOperationException ioe)
            {
                ErrMsg = ioe.ToString();
                return false;
            }
            catch (ArgumentException ae)
            {
                ErrMsg = ae.ToString();
                return false;
            }
            catch (Win32Exception we)
            {
                ErrMsg = we.ToString();
                return false;
            }
            catch (Exception e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            finally
            {
                // Only the Process handle is released; the launched program keeps running and is
                // tracked by its id alone.
                if (prc != null)
                {
                    prc.Close();
                    prc.Dispose();
                }
            }
        }

        /// <summary>
        /// Femtetと紐づいているインスタンスを解放する
        /// </summary>
        public void ReleaseFemtet()
        {
            // Does nothing without a loaded client or a positive id. It has no disposed check, so
            // the finalizer and Dispose can both call it. Errors from freeing the instance are
            // ignored, and the finally block clears the id even when that call fails.
            if (myFem == null) return;
            if (!(FemtetProcID > 0)) return;
            try
            {
                try { myFem.SetFemtetFree((uint)FemtetProcID); } catch { }
            }
            finally
            {
                ResetBinding();
            }
        }

        /// <summary>
        /// Femtetの保存先のパスを指定する
        /// </summary>
        /// <returns></returns>
        public bool SpecifyFemtetProject()
        {
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            try
            {
                // If there is no window handle, or the bound process has died, the dead id is
                // cleared and up to 8 s (41 polls at 200 ms) are spent looking for a free
                // instance. The result is not checked, and SetNewProjectPath later fails if the
                // client still has no window handle.
                IntPtr currentHwnd = myFem != null ? myFem.GetCurrentHWnd() : IntPtr.Zero;
                if (!IsValidHwnd(currentHwnd) || (FemtetProcID > 0 && !IsFemtetProcessAlive(FemtetProcID)))
                {
                    if (FemtetProcID > 0 && !IsFemtetProcessAlive(FemtetProcID))
                    {
                        ResetBinding();
                    }
                    WaitForMacroReady(8000, 200);
                }

                // No project has been chosen yet, so a new one is opened in the instance and its
                // location is recorded.
                if (FemtetProjFileName == string.Empty)
                {
                    if (!SetNewProjectPath()) return false;
                    IsCreateNewFemtetProj = true;
                }
                else
                {
                    // Only the project path is needed here, for the overwrite prompt.
                    GetFemtetProjectAndXTPath(out string projectPath, out _);

                    // Femtetのプロジェクトが存在する
                    if (projectPath != string.Empty)
                    {
                        string strMsg = GetMessageStringOfDeleteFemtetHistory(projectPath);
                        DialogResult dlgRslt = MessageBox.Show(
                            strMsg, "Femtet project", MessageBoxButtons.YesNoCancel
                        );
                        // Yes keeps the existing project and overwrites its model; No opens a new
                        // project instead; Cancel, or closing the dialog, aborts with false.
                        switch (dlgRslt)
                        {
                            // 上書きする
                            case DialogResult.Yes:
                                IsCreateNewFemtetProj = false;
                                break;
                            // 新規ファイルを作成してそのプロジェクトに上書きする
                            case DialogResult.No:
                                if (!SetNewProjectPath()) return false;
                                IsCreateNewFemtetProj = true;
                                break;
                            default:
                                // 処理をキャンセルする
                                return false;
                        }
                    }
                    //Femtetのプロジェクトが存在しない
                    else
                    {
                        if (!SetNewProjectPath()) return false;
                        IsCreateNewFemtetProj = true;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the client calls are shown to the user and reported as false
                // rather than thrown.
                MessageBox.Show(e.Message, "Femet project file");
                return false;
            }
        }

        /// <summary>
        /// Femtetで保存されているプロジェクトのパスを取得する
        /// </summary>
        /// <param name="outProjectPath"></param>
        /// <param name="outXTPath"></param>
        public void GetFemtetProjectAndXTPath(out string outProjectPath, out string outXTPath)
        {
            // Builds both paths from the fields without contacting the instance; the .x_t file
            // always sits beside the project with the same base name. For a new project, directory
            // C:\p with name a gives C:\p\a.femprj and C:\p\a.x_t, and the name a.femprj gives the
            // same pair. For an existing project, C:\p\a.femprj yields itself and C:\p\a.x_t.
            ThrowIfDisposed();
            StringBuilder projectPath = new StringBuilder();
            StringBuilder xtPath = new StringBuilder();
            if (IsCreateNewFemtetProj)
            {
                projectPath.Append(FemtetProjPathWithoutFileName);
                if (!FemtetProjPathWithoutFileName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    projectPath.Append(Path.DirectorySeparatorChar);
                }
                // Copied before the file name is appended, so the .x_t path starts from the
                // directory alone.
                xtPath.Append(projectPath);
                projectPath.Append(FemtetProjFileName);

                // The extension test is case-sensitive, so a.FEMPRJ becomes a.FEMPRJ.femprj with
                // a.FEMPRJ.x_t beside it.
                if (!FemtetProjFileName.EndsWith(FEMTET_PROJECT_EXTENSION))
                {
                    projectPath.Append(FEMTET_PROJECT_EXTENSION);
                    xtPath.Append(FemtetProjFileName);
                }
                else
                {
                    xtPath.Append(Path.GetFileNameWithoutExtension(FemtetProjFileName));
                }
                xtPath.Append(XT_FILE_EXETNSION);
            }
            else
            {
                projectPath.Append(FemtetProjFileName);
                string dir = Path.GetDirectoryName(FemtetProjFileName);
                xtPath.Append(dir);
                if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    xtPath.Append(Path.DirectorySeparatorChar);
                }
                if (!FemtetProjFileName.EndsWith(FEMTET_PROJECT_EXTENSION))
                {
                    projectPath.Append(FEMTET_PROJECT_EXTENSION);

                }
                xtPath.Append(Path.GetFileNameWithoutExtension(FemtetProjFileName));
                xtPath.Append(XT_FILE_EXETNSION);
            }
            outProjectPath = projectPath.ToString();
            outXTPath = xtPath.ToString();
        }

        /// <summary>
        /// Femtetのウィンドウを最前面に表示する
        /// </summary>
        public void SetForegroundFemtetWindow()
        {
            // With a live binding, the instance is re-selected first, while a dead binding ends
            // the call without focusing anything. With no binding, the client's current window, if
            // any, is used.
            ThrowIfDisposed();
            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return;
            }
            if (FemtetProcID > 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    myFem.SetCurrentFemtet((uint)FemtetProcID);
                }
                else
                {
                    ResetBinding();
                    return; // 復帰不能なら諦める
                }
            }

            IntPtr hWindow = myFem.GetCurrentHWnd();
            if (IsValidHwnd(hWindow))
            {
                ForegroundWindow(hWindow);
            }
            if (myFem != null)
            {
                myFem.ActivateGaudiWindow();
                myFem.RedrawCurrentWindow();
            }
        }

        /// <summary>
        /// 指定ウィンドウを最前面にフォーカスする
        /// </summary>
        /// <param name="hWnd"></param>
        public static void ForegroundWindow(IntPtr hWnd)
        {
            // A minimized window is restored first, because bringing it forward would otherwise
            // leave it minimized. ShowWindowAsync posts the request, so this thread does not wait
            // on the target's message loop. The result of SetForegroundWindow is ignored, so the
            // focus change may silently not happen.
            if (IsIconic(hWnd))
            {
                ShowWindowAsync(hWnd, SW_RESTORE);
            }
            SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// Femtetのバージョンがあっているかどうか判定する
        /// </summary>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public static bool CheckFemtetVersion(ref string errMsg)
        {
            // A greater major version passes, and an equal major version needs a minor version of
            // at least the required one. With 2014.0 required, 2015.x and 2014.0 pass while 2013.x
            // fails. Any failure, including a missing key or file, replaces errMsg with a
            // requirement message built from the two numbers.
            errMsg = string.Empty;
            bool bRtn = false;

            // Femtetのマクロファイルがあるかどうか確認する
            object regKey = GetClassesRootRegistry(FEMTETMACRO_WIN64_PATH_KEY, string.Empty, ref errMsg);
            if (regKey != null)
            {
                if (File.Exists(regKey.ToString()))
                {
                    FileVersionInfo femtetMacroFile = FileVersionInfo.GetVersionInfo(regKey.ToString());
                    if (REQUIRED_FEMTET_VERSION < femtetMacroFile.FileMajorPart)
                    {
                        bRtn = true;
                    }
                    else if (REQUIRED_FEMTET_VERSION == femtetMacroFile.FileMajorPart)
                    {
                        if (REQUIRED_FEMTET_MINOR_VERSION <= femtetMacroFile.FileMinorPart)
                        {
                            bRtn = true;
                        }
                    }
                }
            }
            if (!bRtn)
            {
                var sb = new StringBuilder();
                sb.Append(@"このアドインは、Femtet Ver.");
                sb.Append(REQUIRED_FEMTET_VERSION);
                sb.Append(@".");
                sb.Append(REQUIRED_FEMTET_MINOR_VERSION);
                sb.Append(@"以上が必要です。");
                errMsg = sb.ToString();
            }

            return bRtn;
        }

        /// <summary>
        /// アクティブウィンドウがFemtetかどうかを確認する
        /// </summary>
        public bool IsActiveFemtet()
        {
            // Returns whether the client reports a non-zero window handle after re-selecting a
            // live binding; it does not compare that window with the foreground window. A failed
            // client load gives false, and so does a dead binding, which also clears the id.
            ThrowIfDisposed();
            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false; // ロード失敗ならアクティブと見なさない
            }
            // Femtet と紐づいていない場合
            if (FemtetProcID > 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    myFem.SetCurrentFemtet((uint)FemtetProcID);
                }
                else
                {
                    ResetBinding();
                    return false;
                }
            }
            return IsValidHwnd(myFem.GetCurrentHWnd());
        }

        /// <summary>
        /// femtetのパスと、xtのパスを取得する
        /// </summary>
        /// <param name="outProjectPath"></param>
        /// <param name="outXTPath"></param>
        /// <returns></returns>
        public bool GetLastXTPathOfFemtetHistory(ref string outProjectPath, ref string outXTPath)
        {
            // Does not load the client, so it returns false until another call has loaded it. Both
            // outputs start empty; if a project is open but no last .x_t path is recorded,
            // outProjectPath is filled and false is still returned.
            ThrowIfDisposed();
            ErrMsg = string.Empty;
            outProjectPath = string.Empty;
            outXTPath = string.Empty;

            // Femtetと紐づいていない場合
            if (myFem == null || !IsValidHwnd(myFem.GetCurrentHWnd()))
            {
                return false;
            }
            // Femtetでプロジェクトを開いていない場合
            if (myFem.GetProjectFilePath() == string.Empty)
            {
                return false;
            }
            outProjectPath = myFem.GetProjectFilePath();
            outXTPath = myFem.Internal_GetLastXTPath();
            if (outXTPath == string.Empty)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Femtetのモデルデータを更新するメッセージのテキストを返す
        /// </summary>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        public static string GetMessageStringOfUpdateFemtetModelData(string projectPath)
        {
            // Builds the confirmation text for overwriting model data after body or topology ids
            // have changed, with the project path in square brackets and lines separated by '\n'.
            var sb = new StringBuilder();
            sb.Append(@"Femtetのモデルデータ更新処理時に、ボディIDやトポロジIDが変更され");
            sb.Append('\n');
            sb.Append(@"材料や境界条件などの位置情報が不定になりました。");
            sb.Append('\n');
            sb.Append('\n');
            sb.Append(@"モデルデータを上書きした後、手動でFemtetの材料や境界条件の再設定を実施してください。");
            sb.Append('\n');
            sb.Append('\n');
            sb.Append('[');
            sb.Append(projectPath);
            sb.Append(']');
            sb.Append('\n');
            sb.Append(@"Femtetのモデルデータを上書きしますか(y/n)");
            sb.Append('\n');
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Femtetのプロジェクトを上書きするか確認するメッセージのテキストを返す
        /// </summary>
        /// <param name="projectPath"></param>
        /// <returns></returns>
        public static string GetMessageStringOfDeleteFemtetHistory(string projectPath)
        {
            // Builds the prompt SpecifyFemtetProject shows in its Yes/No/Cancel dialog, naming the
            // project in brackets and warning that overwriting discards the model shape and
            // history.
            var sb = new StringBuilder();
            sb.Append(@"Femtetプロジェクト");
            sb.Append('\n');
            sb.Append('[');
            sb.Append(projectPath);
            sb.Append(']');
            sb.Append('\n');
            sb.Append(@"を上書きしますか(y/n)");
            sb.Append('\n');
            sb.Append('\n');
            sb.Append(@"[注意]:上書きを行うと、");
            sb.Append('\n');
            sb.Append(@"Femtetのモデル形状および、履歴が破棄されます");
            return sb.ToString();
        }

        /// <summary>
        /// Femtetの新規プロジェクトのパスを設定する
        /// </summary>
        /// <returns></returns>
        private bool SetNewProjectPath()
        {
            // Needs a window handle on the client but does not check FemtetProcID. After
            // OpenNewProject, the client's file name and directory are stored, and the new-project
            // branch of GetFemtetProjectAndXTPath joins them later.
            ThrowIfDisposed();
            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false;
            }
            if (!IsValidHwnd(myFem.GetCurrentHWnd()))
            {
                ErrMsg = "SetNewProjectPath:Femtetのハンドル(hWnd)が取得できません";
                return false;
            }
            if (!myFem.OpenNewProject())
            {
                ErrMsg = myFem.GetLastErrorMsg();
                return false;
            }
            // Only the bare name is kept, so C:\p\a.femprj is stored as a.femprj, with C:\p coming
            // from GetProjectPath.
            FemtetProjFileName = Path.GetFileName(myFem.GetProjectFilePath());
            FemtetProjPathWithoutFileName = myFem.GetProjectPath();
            return true;
        }

        /// <summary>
        /// parametricIFのパスを取得する
        /// </summary>
        /// <returns></returns>
        private string GetParametricIFDllPath()
        {
            // Expects ParametricIF.dll in the install directory; with no directory found, the
            // result is the bare file name.
            StringBuilder path = new StringBuilder();
            path.Append(GetFemtetDirPath());
            path.Append(PARAM_IF_DLL_NAME);
            return path.ToString();
        }
    }
}
