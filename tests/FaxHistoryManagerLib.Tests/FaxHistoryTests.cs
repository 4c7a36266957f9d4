/*
 * xUnit tests that write fax history with ModifyFaxHistory and read it back, either through
 * FaxHistoryManager.InitHistory or as raw XML. Each test instance gets its own temporary folder
 * holding the main file and its "_bk" backup, and Dispose deletes that folder. The tests pin down
 * the FaxHistorys/HistoryManager/FaxItem layout with its Image children and per-user User nodes.
 * They also check duplicate and absent-name handling, per-user sort and read state, saving, and
 * recovery from a corrupt or locked file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using FaxHistoryManagerLib;
using Xunit;

namespace FaxHistoryManagerLib.Tests
{
    public class FaxHistoryTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form (32 hex digits) makes every folder unique, so tests that run in
        /// parallel never share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fhm-" + Guid.NewGuid().ToString("N"));
        private readonly string _path;
        private readonly string _backupPath;
        /// <summary>
        /// The library picks the User and UserSort nodes that match this name, as the per-user
        /// tests below show.
        /// </summary>
        private static readonly string Me = Environment.UserName;

        public FaxHistoryTests()
        {
            Directory.CreateDirectory(_folder);
            _path = Path.Combine(_folder, "FaxHistory.xml");
            _backupPath = Path.Combine(_folder, "FaxHistory_bk.xml");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every item has two image names and a page count of 2, which the Count and ImageList
        /// assertions depend on.
        /// </summary>
        private static FaxItem NewItem(string filename, bool unread = true, bool flag = false)
        {
            return new FaxItem("2026-12-13 10:00", "Alice", "Bob", filename, unread, flag,
                new List<string> { filename + "_1.tif", filename + "_2.tif" }, 2, "tif", "12", "/faxes", "1");
        }

        private static string ItemPath(string filename)
        {
            // Builds an XPath that selects a FaxItem by its Filename attribute, for use with
            // ModifyAttribute and AddUserNodes.
            return string.Format("FaxHistorys/HistoryManager/FaxItem[@Filename='{0}']", filename);
        }

        private FaxHistoryManager Load(string path = null)
        {
            FaxHistoryManager manager = new FaxHistoryManager();
            manager.InitHistory(path ?? _path);
            return manager;
        }

        [Fact]
        public void WriteHistoryCreatesFileAddsItemOnceAndWritesBackup()
        {
            ModifyFaxHistory modify = new ModifyFaxHistory(_path);
            modify.WriteHistory(NewItem("fax1"));
            // Writing the same file name a second time must not add a second FaxItem, as
            // Assert.Single below checks.
            modify.WriteHistory(NewItem("fax1"));

            XElement root = XDocument.Load(_path).Root;
            Assert.Equal("FaxHistorys", root.Name.LocalName);
            XElement item = Assert.Single(root.Element("HistoryManager").Elements("FaxItem"));
            Assert.Equal("fax1", (string)item.Attribute("Filename"));
            Assert.Equal("Alice", (string)item.Attribute("Sender"));
            Assert.Equal("2", (string)item.Attribute("Count"));
            Assert.Equal(new[] { "fax1_1.tif", "fax1_2.tif" }, item.Elements("Image").Select(i => (string)i.Attribute("Path")));
            // WriteHistory adds a User node only for the current user.
            Assert.Equal(Me, (string)Assert.Single(item.Elements("User")).Attribute("Name"));
            // After each write, the backup must match the main file exactly.
            Assert.Equal(File.ReadAllText(_path), File.ReadAllText(_backupPath));
        }

        [Fact]
        public void InitHistoryFillsHistoryAndGivesZeroForMissingFile()
        {
            new ModifyFaxHistory(_path).WriteHistory(NewItem("fax1", unread: false, flag: true));

            FaxHistoryManager manager = new FaxHistoryManager();
            Assert.Equal(1, manager.InitHistory(_path));
            FaxItem item = Assert.Single(manager.Manager.History);
            Assert.Equal(new[] { "fax1_1.tif", "fax1_2.tif" }, item.ImageList);
            Assert.Equal(2, item.PageCount);
            Assert.False(item.UnRead);
            Assert.True(item.Flag);
            // A file that does not exist gives 0 rather than an exception.
            Assert.Equal(0, new FaxHistoryManager().InitHistory(Path.Combine(_folder, "none.xml")));
        }

        [Fact]
        public void ModifyAttributeChangesValueAndFailsOnMissingFile()
        {
            new ModifyFaxHistory(_path).WriteHistory(NewItem("fax1"));

            // Targets the current user's User node under fax1, which is where the UnRead state is
            // stored.
            string userPath = ItemPath("fax1") + "/User[@Name='" + Me + "']";
            Assert.True(new ModifyFaxHistory(_path).ModifyAttribute(userPath, XMLNodeConst.UnRead, false.ToString()));
            Assert.False(Load().Manager.History[0].UnRead);
            Assert.False(new ModifyFaxHistory(Path.Combine(_folder, "none.xml")).ModifyAttribute(userPath, XMLNodeConst.UnRead, "False"));
        }

        [Fact]
        public void AddUserNodesGivesCurrentUserAnUnreadNode()
        {
            // This file has a User node only for another user, so the current user has no state
            // for fax1 yet.
            File.WriteAllText(_path, "<FaxHistorys><HistoryManager><FaxItem Filename=\"fax1\" Count=\"1\">" +
                "<User Name=\"other-user\" UnRead=\"False\" Flag=\"True\" /></FaxItem></HistoryManager></FaxHistorys>");
            // FileName lists the items that lack a User node for the current user; it becomes
            // empty once AddUserNodes has run.
            Assert.Equal(new[] { "fax1" }, Load().Manager.FileName);

            new ModifyFaxHistory(_path).AddUserNodes(new List<string> { ItemPath("fax1") });

            FaxHistoryManager manager = Load();
            Assert.Empty(manager.Manager.FileName);
            // The new node starts as unread and unflagged instead of copying the other user's
            // False and True.
            Assert.True(manager.Manager.History[0].UnRead);
            Assert.False(manager.Manager.History[0].Flag);
        }

        [Fact]
        public void SetSortNodeCreatesThenStoresIndex()
        {
            ModifyFaxHistory modify = new ModifyFaxHistory(_path);
            modify.WriteHistory(NewItem("fax1"));
            string sortPath = "FaxHistorys/HistoryManager/UserSort[@Name='" + Me + "']";

            // The first call creates the UserSort node with index 0, not 5; only a later call
            // stores the given index.
            modify.SetSortNode(sortPath, 5);
            Assert.Equal("0", (string)XDocument.Load(_path).Root.Element("HistoryManager").Element("UserSort").Attribute("SortIndex"));

            modify.SetSortNode(sortPath, 3);
            FaxHistoryManager manager = Load();
            Assert.Equal(3, manager.Manager.SortIndex);
            // The UserSort node is not counted as a history item.
            Assert.Single(manager.Manager.History);
        }

        [Fact]
        public void DeleteHistoryRemovesByNameAndByList()
        {
            ModifyFaxHistory modify = new ModifyFaxHistory(_path);
            foreach (string name in new[] { "fax1", "fax2", "fax3" })
                modify.WriteHistory(NewItem(name));

            modify.DeleteHistory("fax1");
            // Deleting by list matches on Filename, and the entry with no match is ignored.
            modify.DeleteHistory(new List<FaxItem> { NewItem("fax2"), NewItem("missing") });
            string before = File.ReadAllText(_path);
            // Deleting a name that is not present must leave the file byte-for-byte unchanged.
            modify.DeleteHistory("missing");

            Assert.Equal(before, File.ReadAllText(_path));
            Assert.Equal("fax3", Assert.Single(Load().Manager.History).Filename);
            // The backup still holds the content from the last real change.
            Assert.Equal(before, File.ReadAllText(_backupPath));
        }

        [Fact]
        public void ReadXmlTakesOnlyCurrentUsersStateAndToleratesOldFiles()
        {
            // This older-format file has no Image elements or upload status, a non-numeric Count,
            // and state for two users.
            File.WriteAllText(_path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<FaxHistorys>\n  <HistoryManager>\n" +
                "    <UserSort Name=\"" + Me + "\" SortIndex=\"4\" />\n    <UserSort Name=\"other-user\" SortIndex=\"9\" />\n" +
                "    <FaxItem Filename=\"old\" Count=\"many\">\n      <User Name=\"" + Me + "\" UnRead=\"True\" Flag=\"False\" />\n" +
                "      <User Name=\"other-user\" UnRead=\"False\" Flag=\"True\" />\n    </FaxItem>\n  </HistoryManager>\n</FaxHistorys>\n");

            FaxHistorys history = Load().Manager;
            // The SortIndex comes from the current user's UserSort node (4), not from the other
            // user's (9).
            Assert.Equal(4, history.SortIndex);
            FaxItem item = Assert.Single(history.History);
            Assert.True(item.UnRead);
            Assert.False(item.Flag);
            Assert.Equal(string.Empty, item.UploadStatusId);
            // The non-numeric Count "many" is read as a page count of 0, and the absent status as
            // an empty string.
            Assert.Equal(0, item.PageCount);
        }

        [Fact]
        public void SaveFileWritesHistoryThatLoadsBack()
        {
            new ModifyFaxHistory(_path).WriteHistory(NewItem("fax1"));
            FaxHistoryManager manager = Load();
            // AddNewFaxItem changes only the in-memory history; SaveFile writes it to disk.
            manager.AddNewFaxItem(NewItem("fax2", unread: false, flag: true));
            string savedPath = Path.Combine(_folder, "Saved.xml");

            manager.SaveFile(savedPath);

            FaxHistoryManager saved = new FaxHistoryManager();
            Assert.Equal(2, saved.InitHistory(savedPath));
            Assert.Equal(new[] { "fax1_1.tif", "fax1_2.tif" }, saved.Manager.History[0].ImageList);
            Assert.True(saved.Manager.History[0].UnRead);
            Assert.False(saved.Manager.History[1].UnRead);
            Assert.True(saved.Manager.History[1].Flag);
            // The test expects Object2Xml to throw when it is given a List<object> that holds a
            // FaxItem.
            Assert.Throws<InvalidOperationException>(() => XmlSerializationManager.Object2Xml(savedPath, new List<object> { NewItem("fax3") }));
        }

        [Fact]
        public async Task CorruptFileFallsBackOnBackupAndRestoresIt()
        {
            ModifyFaxHistory modify = new ModifyFaxHistory(_path);
            modify.WriteHistory(NewItem("fax1"));
            modify.WriteHistory(NewItem("fax2"));
            // Truncated XML that cannot be parsed, while the backup still holds both faxes.
            File.WriteAllText(_path, "<FaxHistorys><HistoryManager><FaxItem");

            // The load runs in a task with a 10-second limit, so a hang fails the test instead of
            // blocking it.
            Task<int> load = Task.Run(() => new FaxHistoryManager().InitHistory(_path));
            Assert.Same(load, await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(10))));
            // Both items are recovered from the backup, and the main file is overwritten with the
            // backup's content.
            Assert.Equal(2, await load);
            Assert.Equal(File.ReadAllText(_backupPath), File.ReadAllText(_path));

            File.Delete(_backupPath);
            File.WriteAllText(_path, "<FaxHistorys><HistoryManager><FaxItem");
            // When there is no backup, a corrupt file gives 0.
            Assert.Equal(0, new FaxHistoryManager().InitHistory(_path));

            // While the file is held open with FileShare.None, InitHistory must still return 0
            // within the time limit instead of hanging.
            using (new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                load = Task.Run(() => new FaxHistoryManager().InitHistory(_path));
                Assert.Same(load, await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.Equal(0, await load);
            }
        }
    }
}
