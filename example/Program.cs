/*
 * Checks the installed Femtet version, then starts or binds a Femtet through FemtetOperation. For
 * each XT file path given on the command line, it opens a new project, copies the file to the XT
 * path that project expects, and loads it. After the loop it refreshes the last loaded project,
 * prints the last XT import recorded in the history, brings the Femtet window forward and reports
 * whether it is active. Exit code 1 means the version check or the Femtet start failed; otherwise
 * it is 0, even when files were skipped or failed to load.
 */
using System;
using System.IO;

namespace SwFemtetAddIn.Example
{
    /// <summary>
    /// CAD アドイン側から FemtetOperation を呼び出す例
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 指定された XT ファイルを順に Femtet のプロジェクトへ反映する
        /// </summary>
        /// <param name="args">XT ファイルのパス</param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            string errMsg = string.Empty;
            if (!FemtetOperation.CheckFemtetVersion(ref errMsg))
            {
                Console.WriteLine(errMsg);
                return 1;
            }

            using (FemtetOperation femtet = FemtetOperation.CreateInstance())
            {
                if (!femtet.AutoExecuteFemtet())
                {
                    Console.WriteLine(femtet.ErrMsg);
                    return 1;
                }
                Console.WriteLine("FemtetProcID: " + femtet.FemtetProcID);

                // Declared outside the loop so that the refresh after it reuses the paths of the
                // last iteration; with no arguments the refresh gets these empty strings.
                string projectPath = string.Empty;
                string xtPath = string.Empty;
                foreach (string file in args)
                {
                    // Each file gets its own new project; if none can be opened, the file is
                    // skipped before anything is copied.
                    if (!femtet.SpecifyFemtetProject())
                    {
                        Console.WriteLine("Skipped: " + file + " " + femtet.ErrMsg);
                        continue;
                    }
                    femtet.GetFemtetProjectAndXTPath(out projectPath, out xtPath);
                    // CAD 側がボディを XT ファイルに書き出す処理の代わり
                    File.Copy(file, xtPath, true);
                    Console.WriteLine("Project: " + projectPath);
                    Console.WriteLine("XT: " + xtPath);
                    // The third argument false imports the XT into the project; true, as after the
                    // loop, refreshes the model from it.
                    if (femtet.Load(projectPath, xtPath, false))
                    {
                        Console.WriteLine("Load: True");
                    }
                    else
                    {
                        Console.WriteLine("Load failed (" + femtet.ProcessMsg + "): " + femtet.ErrMsg);
                    }
                }

                Console.WriteLine("Refresh: " + femtet.Load(projectPath, xtPath, true) + " " + femtet.ErrMsg);
                string lastProjectPath = string.Empty;
                string lastXTPath = string.Empty;
                bool hasLastXT = femtet.GetLastXTPathOfFemtetHistory(ref lastProjectPath, ref lastXTPath);
                Console.WriteLine("Last XT: " + hasLastXT + " " + lastProjectPath + " " + lastXTPath);
                femtet.SetForegroundFemtetWindow();
                Console.WriteLine("IsActiveFemtet: " + femtet.IsActiveFemtet());
            }
            return 0;
        }
    }
}
