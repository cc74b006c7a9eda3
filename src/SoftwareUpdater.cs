using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace SoftwareUpdater
{
    public class WingetClient
    {
        static bool IsChinese(string text)
        {
            bool Chinese = false;
            foreach (char ch in text)
            {
                if (char.GetUnicodeCategory(ch) == UnicodeCategory.OtherLetter)
                {
                    Chinese = true;
                    break;
                }
            }
            return Chinese;
        }
        static int GetChineseCharactersCount(string d)
        {
            return (Encoding.UTF8.GetByteCount(d) - d.Length) / 2;
        }

        [return: MarshalAs(UnmanagedType.LPTStr)]
        public static string GetSoftwareData(string args)
        {
            string l = "";
            int m = 0;
            int n = 0;
            int i;
            string k = "";
            string s;
            List<string> data = new List<string>();

            try
            {
                Process pro = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "winget",
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8,
                    }
                };
                pro.Start();
                pro.BeginErrorReadLine();

                l = "";
                while (!pro.StandardOutput.EndOfStream)
                {
                    string line = pro.StandardOutput.ReadLine();
                    data.Add(line);
                    l = l + line + "\n";
                }
                pro.WaitForExit();
                if (args.IndexOf("upgrade") >= 0 && data.Count > 0)
                {
                    data.RemoveAt(data.Count - 1);
                }

                if (l.IndexOf("---------------------------") < 0)
                {
                    return "";
                }

                string[] arrTitle = new string[10];
                string[] arrData = new string[10];
                int[] arrTitleIndex = new int[10];
                int skipLine = 0;
                foreach (string onedata in data)
                {
                    l = onedata;
                    if (l.IndexOf("---------------------------") >= 0)
                    {
                        break;
                    }
                    else
                    {
                        skipLine++;
                        k = l;
                    }
                }
                for (i = skipLine; i >= 0; i--)
                {
                    data.RemoveAt(i);
                }
                if (k == "")
                {
                    return "";
                }

                l = "";
                while (k != "")
                {
                    m = k.IndexOf("  ");
                    if (m >= 10 || m <= 1)
                    {
                        m = k.IndexOf(" ");
                    }
                    if (m < 0)
                    {
                        arrTitle[n] = k;
                        arrTitleIndex[n] = -1;
                        break;
                    }
                    string tt = k.Substring(0, m);

                    arrTitle[n] = tt;
                    k = k.Remove(0, m);
                    m = m + GetChineseCharactersCount(tt);

                    while (m < 100 && k.Substring(0, 1) == " ")
                    {
                        k = k.Remove(0, 1);
                        m += 1;
                    }
                    arrTitleIndex[n] = m;
                    n += 1;
                }

                s = "";
                foreach (string onedata in data)
                {
                    l = onedata;
                    if (onedata.Trim().Length >= 46)
                    {
                        for (i = 0; i <= n; i++)
                        {
                            if (i == 0)
                            {
                                arrData[i] = l.Substring(0, arrTitleIndex[i]);
                                if (IsChinese(arrData[i]))
                                {
                                    m = arrTitleIndex[i] - GetChineseCharactersCount(arrData[i]);
                                    arrData[i] = l.Substring(0, m);
                                    l = l.Remove(0, m);
                                }
                                else
                                {
                                    l = l.Remove(0, arrTitleIndex[i]);
                                }
                            }
                            else if (arrTitleIndex[i] > 0)
                            {
                                arrData[i] = l.Substring(0, arrTitleIndex[i]);
                                l = l.Remove(0, arrTitleIndex[i]);
                            }
                            else
                            {
                                arrData[i] = l;
                            }
                        }
                        for (i = 0; i <= n; i++)
                        {
                            arrData[i] = arrData[i].Trim();
                            s = s + arrData[i] + "|";
                        }
                        s = s + "\n";
                    }
                }
                l = "";
                for (i = 0; i <= n; i++)
                {
                    l = l + arrTitle[i] + "|";
                }

                if (n > 0)
                {
                    s = l + "\n" + s;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                s = "";
            }

            return s;
        }

        [return: MarshalAs(UnmanagedType.LPTStr)]
        public static string DoSoftwareDataAction(string args)
        {
            string s = "";
            List<string> data = new List<string>();

            try
            {
                Process pro = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "winget",
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8,
                    }
                };
                pro.Start();
                pro.BeginErrorReadLine();

                while (!pro.StandardOutput.EndOfStream)
                {
                    string line = pro.StandardOutput.ReadLine();
                    data.Add(line);
                    pro.Refresh();

                    Console.WriteLine(line);
                }
                pro.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            foreach (string onedata in data)
            {
                s = s + onedata + "\n";
            }

            return s;
        }
    }
}
