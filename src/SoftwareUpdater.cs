/*
 * Runs the winget command-line tool with caller-supplied arguments and returns its output as text,
 * with both public methods marshalling their string result for unmanaged callers. GetSoftwareData
 * turns winget's fixed-width table into pipe-separated rows: it finds the dashed separator,
 * derives column widths from the header line above it, then slices each data row by those widths.
 * Widths are measured in display cells, so the two static helpers find letters such as CJK
 * ideographs and count each as two cells. DoSoftwareDataAction instead echoes each output line to
 * the console as it arrives and returns all lines joined by newlines.
 */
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
        /// <summary>
        /// Returns true as soon as any character is in the OtherLetter category, which covers CJK
        /// ideographs but also other caseless scripts; an empty string gives false.
        /// </summary>
        static bool IsChinese(string text)
        {
            bool chinese = false;
            foreach (char ch in text)
            {
                if (char.GetUnicodeCategory(ch) == UnicodeCategory.OtherLetter)
                {
                    chinese = true;
                    break;
                }
            }
            return chinese;
        }
        /// <summary>
        /// Counts wide characters by assuming each non-ASCII character takes three UTF-8 bytes:
        /// "ab微信" has 8 bytes and length 4, so (8 - 4) / 2 = 2.
        /// </summary>
        static int GetChineseCharactersCount(string text)
        {
            return (Encoding.UTF8.GetByteCount(text) - text.Length) / 2;
        }

        /// <summary>
        /// The result is marshalled as a platform-dependent string pointer; any exception is
        /// written to the console and yields an empty string.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPTStr)]
        public static string GetSoftwareData(string args)
        {
            string text = "";
            int width = 0;
            int lastColumn = 0;
            int i;
            string header = "";
            string result;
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
                // Reading standard error asynchronously with no handler attached keeps the child
                // from blocking on a full error pipe while standard output is read synchronously
                // below; the error text itself is discarded.
                pro.BeginErrorReadLine();

                text = "";
                while (!pro.StandardOutput.EndOfStream)
                {
                    string line = pro.StandardOutput.ReadLine();
                    data.Add(line);
                    text = text + line + "\n";
                }
                pro.WaitForExit();
                // Whenever the arguments contain "upgrade" anywhere, the final output line is
                // dropped before parsing.
                if (args.IndexOf("upgrade") >= 0 && data.Count > 0)
                {
                    data.RemoveAt(data.Count - 1);
                }

                // Output without the dashed separator is not treated as a table, so nothing is
                // parsed.
                if (text.IndexOf("---------------------------") < 0)
                {
                    return "";
                }

                string[] arrTitle = new string[10];
                string[] arrData = new string[10];
                int[] arrTitleWidth = new int[10];
                int skipLine = 0;
                // After this loop skipLine counts the lines above the first separator and header
                // holds the last of them, the column-title line.
                foreach (string line in data)
                {
                    if (line.IndexOf("---------------------------") >= 0)
                    {
                        break;
                    }
                    else
                    {
                        skipLine++;
                        header = line;
                    }
                }
                // Removes skipLine + 1 entries, the lines above the separator plus the separator
                // itself, going downward so earlier indices stay valid; with the separator on the
                // first line only it is removed and header stays empty.
                for (i = skipLine; i >= 0; i--)
                {
                    data.RemoveAt(i);
                }
                if (header == "")
                {
                    return "";
                }

                text = "";
                // A title ends at the first double space, unless that lies at index 0, 1 or 10 and
                // beyond, when the first single space is used instead. Each width is the title
                // length plus one extra cell per wide character plus the following spaces, capped
                // at 100. Example: "Name      Id        Version" gives Name width 10, Id width 10,
                // and Version width -1, meaning it takes the rest of each row. The arrays hold at
                // most ten columns.
                while (header != "")
                {
                    width = header.IndexOf("  ");
                    if (width >= 10 || width <= 1)
                    {
                        width = header.IndexOf(" ");
                    }
                    if (width < 0)
                    {
                        arrTitle[lastColumn] = header;
                        arrTitleWidth[lastColumn] = -1;
                        break;
                    }
                    string title = header.Substring(0, width);

                    arrTitle[lastColumn] = title;
                    header = header.Remove(0, width);
                    width = width + GetChineseCharactersCount(title);

                    while (width < 100 && header.Substring(0, 1) == " ")
                    {
                        header = header.Remove(0, 1);
                        width += 1;
                    }
                    arrTitleWidth[lastColumn] = width;
                    lastColumn += 1;
                }

                result = "";
                foreach (string line in data)
                {
                    text = line;
                    // Rows whose trimmed length is under 46 characters, including blank lines, are
                    // skipped.
                    if (line.Trim().Length >= 46)
                    {
                        for (i = 0; i <= lastColumn; i++)
                        {
                            if (i == 0)
                            {
                                arrData[i] = text.Substring(0, arrTitleWidth[i]);
                                // Wide characters take two display cells, so the first column's
                                // slice is shortened by their count to match the header's
                                // cell-based width; later columns get no such correction.
                                if (IsChinese(arrData[i]))
                                {
                                    width = arrTitleWidth[i] - GetChineseCharactersCount(arrData[i]);
                                    arrData[i] = text.Substring(0, width);
                                    text = text.Remove(0, width);
                                }
                                else
                                {
                                    text = text.Remove(0, arrTitleWidth[i]);
                                }
                            }
                            else if (arrTitleWidth[i] > 0)
                            {
                                arrData[i] = text.Substring(0, arrTitleWidth[i]);
                                text = text.Remove(0, arrTitleWidth[i]);
                            }
                            else
                            {
                                // The last column, marked with width -1, takes whatever remains of
                                // the row.
                                arrData[i] = text;
                            }
                        }
                        // Each row becomes its trimmed cells, each followed by "|", e.g.
                        // "Foo|Foo.Id|1.0|".
                        for (i = 0; i <= lastColumn; i++)
                        {
                            arrData[i] = arrData[i].Trim();
                            result = result + arrData[i] + "|";
                        }
                        result = result + "\n";
                    }
                }
                text = "";
                for (i = 0; i <= lastColumn; i++)
                {
                    text = text + arrTitle[i] + "|";
                }

                // The title row is prepended only when more than one column was found.
                if (lastColumn > 0)
                {
                    result = text + "\n" + result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result = "";
            }

            return result;
        }

        [return: MarshalAs(UnmanagedType.LPTStr)]
        public static string DoSoftwareDataAction(string args)
        {
            string result = "";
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
                    // Refresh discards the cached process information each time a line is read.
                    pro.Refresh();

                    Console.WriteLine(line);
                }
                pro.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Lines are joined after the try block, so output read before an exception is still
            // returned.
            foreach (string line in data)
            {
                result = result + line + "\n";
            }

            return result;
        }
    }
}
