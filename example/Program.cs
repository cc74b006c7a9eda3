/*
 * Fetches the table of pending updates, upgrades each listed package by its Id, then prints what
 * is still pending.
 */
using System;

namespace SoftwareUpdater
{
    // Example caller: lists the available updates, upgrades each package, then lists what is left.
    class Program
    {
        static void Main(string[] args)
        {
            string table = WingetClient.GetSoftwareData("upgrade");
            Console.WriteLine("Updates available:");
            Console.WriteLine(table);

            string[] rows = table.Split('\n');
            // Starting at 1 skips the header row; the empty string after the trailing newline has
            // one cell and fails the length check.
            for (int i = 1; i < rows.Length; i++)
            {
                string[] cells = rows[i].Split('|');
                if (cells.Length > 1)
                {
                    // cells[1] is the Id column, so the row "Mozilla Firefox (x64
                    // en-US)|Mozilla.Firefox|..." upgrades "Mozilla.Firefox".
                    WingetClient.DoSoftwareDataAction("upgrade --id " + cells[1]);
                }
            }

            table = WingetClient.GetSoftwareData("upgrade");
            if (table == "")
            {
                table = "none";
            }
            Console.WriteLine("Updates left: " + table);
        }
    }
}
