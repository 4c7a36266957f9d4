/*
 * Adds one history entry for each fax name given after the history file path, then loads that file
 * again and prints every entry it holds. All writes go through ModifyFaxHistory before a new
 * FaxHistoryManager reads the file, so the printed list includes the faxes just added. The program
 * exits with 1 when it is given no arguments and with 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FaxHistoryManagerLib;

namespace FaxHistoryExample
{
    public class Program
    {
        /// <summary>
        /// Records each named fax in the history file, then lists the whole history.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <history.xml> [fax-file-name ...]");
                return 1;
            }

            // The path is made absolute so that GetDirectoryName gives a real folder even when
            // only a bare file name is passed.
            string historyPath = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(historyPath);
            ModifyFaxHistory modify = new ModifyFaxHistory(historyPath);
            for (int i = 1; i < args.Length; i++)
            {
                // Each fax gets exactly one image, its name plus ".tif" in the history file's
                // folder, so the page count passed below is always 1.
                List<string> images = new List<string> { Path.Combine(folder, args[i] + ".tif") };
                FaxItem item = new FaxItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "unknown", Environment.UserName, args[i],
                    true, false, images, images.Count, "tif", "0", folder, string.Empty);
                modify.WriteHistory(item);
            }

            FaxHistoryManager manager = new FaxHistoryManager();
            // InitHistory returns the number of entries it loaded, and 0 when the file does not
            // exist.
            Console.WriteLine("{0} fax(es) in {1}", manager.InitHistory(historyPath), historyPath);
            foreach (FaxItem item in manager.Manager.History)
            {
                Console.WriteLine("{0}\tSender={1}\tPageCount={2}\tUnRead={3}\tFlag={4}",
                    item.Filename, item.Sender, item.PageCount, item.UnRead, item.Flag);
            }
            return 0;
        }
    }
}
