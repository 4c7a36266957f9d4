/*
 * Keeps a fax history in one XML file that several Windows accounts share, with each account's
 * read state, flag and sort index stored in child nodes keyed by Environment.UserName. FaxHistorys
 * reads and writes the whole file through XmlSerializer by implementing IXmlSerializable.
 * FaxHistoryManager wraps it: it loads through XmlSerializationManager.Xml2Object, adds and
 * removes items in memory, and saves the whole file. ModifyFaxHistory instead edits single nodes
 * in place with XmlDocument and XPath, rewrites the file through SaveXml, then refreshes a hidden
 * "_bk" copy beside it and grants Everyone and Users full control. Loading falls back to that copy
 * when the main file cannot be deserialized, so WriteHistory and both DeleteHistory overloads load
 * through FaxHistoryManager before they edit the DOM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace FaxHistoryManagerLib
{
    /// <summary>
    /// Holds one FaxHistorys in memory. Changes made with AddNewFaxItem or DelFaxItem reach disk
    /// only through SaveFile, which rewrites the whole file from this object.
    /// </summary>
    public class FaxHistoryManager
    {
        /// <summary>
        /// Starts as an empty collection, so AddNewFaxItem and DelFaxItem work even before
        /// InitHistory is called.
        /// </summary>
        private FaxHistorys _manager = new FaxHistorys();

        /// <summary>
        /// Exposes the loaded collection; DeleteHistory walks its History list directly to find
        /// items by Filename.
        /// </summary>
        public FaxHistorys Manager
        {
            get { return _manager; }
            set { }
        }
        /// <summary>
        /// 初始化傳真歷史記錄
        /// </summary>
        public int InitHistory(string xmlpath)
        {
            // A missing file leaves the current collection untouched. Xml2Object returns null when
            // both the file and its backup fail to deserialize, or when its retries run out.
            if (File.Exists(xmlpath))
            {
                _manager = (FaxHistorys)XmlSerializationManager.Xml2Object(xmlpath, typeof(FaxHistorys));
            }
            // A null result is replaced by an empty collection and reported as 0 items, the same
            // count an empty but valid file gives.
            if (_manager == null)
            {
                _manager = new FaxHistorys();
                return 0;
            }
            
            return _manager.History.Count;
        }
        /// <summary>
        /// 新增傳真歷史紀錄
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int AddNewFaxItem(FaxItem item)
        {
            // No duplicate check is made, so the same Filename can be added twice; the return
            // value is the new count.
            _manager.History.Add(item);
            return  _manager.History.Count;
        }
        /// <summary>
        /// 刪除傳真歷史紀錄
        /// </summary>
        /// <param name="item"></param>
        public int DelFaxItem(FaxItem item)
        {
            // List.Remove compares by reference because FaxItem does not override Equals, so item
            // must be an object taken from Manager.History; any other object leaves the count
            // unchanged.
            _manager.History.Remove(item);
            return _manager.History.Count;
        }

        /// <summary>
        /// Save file
        /// </summary>
        /// <param name="path"></param>
        public void SaveFile(string path)
        {
            // Rewrites path from this object alone; per-user values are written only for the
            // current account (see WriteXml).
            XmlSerializationManager.Object2Xml(path, _manager);
        }
              
    }

    /// <summary>
    /// Data record for one fax. ReadXml and WriteHistory build it through this constructor, and
    /// WriteXml and WriteHistory turn its properties back into attributes of a FaxItem element.
    /// </summary>
    public class FaxItem
    {
        /// <summary>
        /// FaxItem
        /// </summary>
        /// <param name="receiveTime">傳真接收時間</param>
        /// <param name="sender">寄件人</param>
        /// <param name="reciver">收件人</param>
        /// <param name="filename">File名稱（不包含副檔名）</param>
        /// <param name="unread">是否未被讀取（只對userName）</param>
        /// <param name="flag">附註（只對userName）</param>
        /// <param name="pagecount">頁數</param>
        /// <param name="filetype">檔案類型</param>
        /// <param name="datasize">檔案大小</param>
        /// <param name="savefolder">Fax檔案儲存位置</param>
        public FaxItem(string receiveTime, string sender, string reciver, string filename, bool unread, bool flag, List<string> imagelist,
            int pagecount, string filetype, string datasize, string savefolder, string statusid)
        {
            _receiveTime = receiveTime;
            _sender = sender;
            _receiver = reciver;
            _filename = filename;
            _unRead = unread;
            _flag = flag;
            _imagelist = imagelist;
            // Assigned straight to the field, so a negative pagecount is kept as given; only the
            // PageCount setter clamps.
            _pagecount = pagecount;
            _filetype = filetype;
            _datasize = datasize;
            _savefolder = savefolder;
            _uploadStatusId = statusid;
        }

        /// <summary>
        /// 傳真接收時間
        /// </summary>
        public string ReceiveTime
        {
            set { _receiveTime = value; }
            get { return _receiveTime; }
        }
        private string _receiveTime;

        /// <summary>
        /// 寄件人
        /// </summary>
        public string Sender
        {
            set { _sender = value; }
            get { return _sender; }
        }
        private string _sender;

        /// <summary>
        /// 收件人
        /// </summary>
        public string Receiver
        {
            set { _receiver = value; }
            get { return _receiver; }
        }
        private string _receiver;

        /// <summary>
        /// 是否未被讀取
        /// </summary>
        public bool UnRead
        {
            set { _unRead = value; }
            get { return _unRead; }
        }
        private bool _unRead;

        /// <summary>
        /// 附註
        /// </summary>
        public bool Flag
        {
            set { _flag = value; }
            get { return _flag; }
        }
        private bool _flag;

        /// <summary>
        /// File名稱（不包含副檔名）
        /// </summary>
        public string Filename
        {
            set { _filename = value; }
            get { return _filename; }
        }
        private string _filename;

        /// <summary>
        /// 傳真Image List
        /// </summary>
        public List<string> ImageList
        {
            set { _imagelist = value; }
            get { return _imagelist; }
        }
        private List<string> _imagelist;

        /// <summary>
        /// 頁數
        /// </summary>
        public int PageCount
        {
            set
            {
                // Any value of 0 or less is stored as 0, e.g. -3 becomes 0 while 5 stays 5.
                if (value > 0)
                {
                    _pagecount = value;
                }
                else
                {
                    _pagecount = 0;
                }
            }
            get { return _pagecount; }
        }
        private int _pagecount;

        /// <summary>
        /// 檔案類型
        /// </summary>
        public string FileType
        {
            set { _filetype = value; }
            get { return _filetype; }
        }
        private string _filetype;

        /// <summary>
        /// 檔案大小KB
        /// </summary>
        public string DataSize
        {
            set { _datasize = value; }
            get { return _datasize; }
        }
        private string _datasize;

        /// <summary>
        /// savefolder
        /// </summary>
        public string Savefolder
        {
            set { _savefolder = value; }
            get { return _savefolder; }
        }
        private string _savefolder;

        /// <summary>
        /// Defaults to "0". Neither WriteXml nor WriteHistory writes it, so it returns to "0" after
        /// a save and reload.
        /// </summary>
        public string BorderTickness
        {
            set { _borderTickness = value; }
            get { return _borderTickness; }
        }
        private string _borderTickness = "0";
        /// <summary>
        /// UploadStatusId
        /// </summary>
        public string UploadStatusId
        {
            set { _uploadStatusId = value; }
            get { return _uploadStatusId; }
        }
        /// <summary>
        /// Files written before this attribute existed load as an empty string rather than null.
        /// </summary>
        private string _uploadStatusId;

    }

    /// <summary>
    /// 傳真歷史紀錄Systax類別
    /// FaxHistorys包含一個項目 FaxItem
    /// </summary>
    [XmlRoot(XMLNodeConst.XmlRoot)]
    public class FaxHistorys : IXmlSerializable
    {

        /// <summary>
        /// 傳真歷史紀錄集合
        /// </summary>
        public List<FaxItem> History
        {
            // The setter replaces the whole list. ReadXml appends to whatever list is here, so
            // reading into an instance that already holds items keeps them.
            set { _history = value; }
            get { return _history; }
        }
        private List<FaxItem> _history;

        /// <summary>
        /// 傳真檔名
        /// </summary>
        public List<string> FileName
        {
            set { _fileName = value; }
            get { return _fileName; }
        }
        /// <summary>
        /// After ReadXml, holds the Filename of each item that has no User node for the current
        /// account. Every other name is added and then removed again.
        /// </summary>
        private List<string> _fileName;

        /// <summary>
        /// 本機上使用者排序index
        /// </summary>
        public int SortIndex
        {
            set { sortIndex = value; }
            get { return sortIndex; }
        }
        /// <summary>
        /// Read from the UserSort element whose Name equals Environment.UserName; stays 0 when none
        /// matches.
        /// </summary>
        private int sortIndex;

        /// <summary>
        /// 初始化傳真歷史管理類別
        /// </summary>
        public FaxHistorys()
        {
            // Both lists start empty, so History is not null after construction and ReadXml can
            // call FileName.Clear() at once.
            _history = new List<FaxItem>();
            _fileName = new List<string>();
        }

        /// <summary>
        /// This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null from this method, 
        /// and instead, if specifying a custom schema is required, apply the System.Xml.Serialization.XmlSchemaProviderAttribute to the class.
        /// </summary>
        /// <returns></returns>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the current element in an XML node object and converts it into an instance of the class.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Only FileName is reset here; items already in _history stay.
            FileName.Clear();
            // Checked before Read() because the reader then leaves the root element; an empty
            // <FaxHistorys/> yields no items.
            bool isempty = reader.IsEmptyElement;

            reader.Read();
            if (isempty)
                return;

            // Expects a HistoryManager wrapper directly inside the root, the shape WriteXml and
            // WriteHistory both produce.
            reader.ReadStartElement(XMLNodeConst.XmlHistoryManagerElement);

            // Walks sibling elements while the current node carries attributes; the HistoryManager
            // end tag has none, which ends the loop. Each pass handles one UserSort or FaxItem
            // element, and the Read at the bottom steps past it.
            while (reader.HasAttributes)
            {
                //取得本機排序Index
                if (reader.Name == XMLNodeConst.SortNode)
                {
                    if (reader.GetAttribute(XMLNodeConst.UserName) == Environment.UserName)
                    {
                        // Convert.ToInt32 of a missing attribute gives 0. Non-numeric text throws,
                        // and XmlSerializer turns that into InvalidOperationException, which sends
                        // Xml2Object to the backup.
                        SortIndex = Convert.ToInt32(reader.GetAttribute(XMLNodeConst.SortIndex));
                    }
                }

                if (reader.Name == XMLNodeConst.XmlFaxItemElement)
                {
                    string
                        receiveTime = reader.GetAttribute(XMLNodeConst.ReceiveTime),
                        sender = reader.GetAttribute(XMLNodeConst.Sender),
                        receiver = reader.GetAttribute(XMLNodeConst.Receiver),
                        filename = reader.GetAttribute(XMLNodeConst.Filename);
                    // Added now and removed again below once a User node for this account is
                    // found.
                    FileName.Add(filename);

                    int pagecount = 0;
                    string countstr = reader.GetAttribute(XMLNodeConst.PageCount);
                    // TryParse leaves 0 when the Count attribute is missing or not a number.
                    int.TryParse(countstr, out pagecount);

                    string
                        type = reader.GetAttribute(XMLNodeConst.FileType),
                        datasize = reader.GetAttribute(XMLNodeConst.DataSize),
                        savefolder = reader.GetAttribute(XMLNodeConst.SaveFolder),
                        uploadStatusId = reader.GetAttribute(XMLNodeConst.UploadStatusId);
                    //為了相容之前的設定檔
                    if (uploadStatusId == null)
                        uploadStatusId = string.Empty;

                    List<string> imagelist = new List<string>();

                    string unread = string.Empty, flag = string.Empty;
                    // Values used when the item has no User node for this account: unread and not
                    // flagged.
                    bool unReadbool = true;
                    bool flagbool = false;

                    // Starts on the FaxItem element itself, which has attributes, so the first
                    // pass only calls Read. It then visits the Image and User children up to the
                    // FaxItem end tag, which has none. User nodes of other accounts are skipped.
                    while (reader.HasAttributes)
                    {
                        if (reader.Name == XMLNodeConst.Image)
                        {
                            imagelist.Add(reader.GetAttribute(XMLNodeConst.Path));
                        }
                        else if (reader.Name == XMLNodeConst.UserNode && reader.GetAttribute(XMLNodeConst.UserName) == Environment.UserName)
                        {
                            unread = reader.GetAttribute(XMLNodeConst.UnRead);
                            // Only "true" in any letter case counts as unread. WriteXml writes
                            // bool.ToString(), so "True" becomes "TRUE" and stays unread, while
                            // "False" clears it.
                            if (!unread.ToUpper().Equals("TRUE"))
                            {
                                unReadbool = false;
                            }
                            flag = reader.GetAttribute(XMLNodeConst.Flag);
                            // The opposite rule applies here: anything except "false" in any case
                            // sets the flag, so "Yes" counts as flagged.
                            if (!flag.ToUpper().Equals("FALSE"))
                            {
                                flagbool = true;
                            }

                            // Removes the name from FileName, so that list ends up holding only
                            // items with no node for this account.
                            FileName.Remove(filename);
                        }
                        reader.Read();
                    }


                    FaxItem item = new FaxItem(receiveTime, sender, receiver, filename, unReadbool, flagbool, imagelist, pagecount, type, datasize, savefolder, uploadStatusId);
                    _history.Add(item);
                }
                // Steps past the element just handled; after a FaxItem this moves from its end tag
                // to the next sibling.
                reader.Read();
            }
            // Consumes the HistoryManager end tag; XmlSerializer then handles the end of the root.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Converts an object into its XML representation.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // XmlSerializer has already opened the FaxHistorys root named by XmlRoot, so only the
            // HistoryManager wrapper is written here.
            writer.WriteStartElement(XMLNodeConst.XmlHistoryManagerElement);

            foreach (FaxItem item in _history)
            {
                writer.WriteStartElement(XMLNodeConst.XmlFaxItemElement);
                writer.WriteAttributeString(XMLNodeConst.ReceiveTime, item.ReceiveTime);
                writer.WriteAttributeString(XMLNodeConst.Sender, item.Sender);
                writer.WriteAttributeString(XMLNodeConst.Receiver, item.Receiver);
                writer.WriteAttributeString(XMLNodeConst.Filename, item.Filename);
                writer.WriteAttributeString(XMLNodeConst.FileType, item.FileType);
                writer.WriteAttributeString(XMLNodeConst.PageCount, item.PageCount.ToString());
                writer.WriteAttributeString(XMLNodeConst.DataSize, item.DataSize);
                writer.WriteAttributeString(XMLNodeConst.SaveFolder, item.Savefolder);
                writer.WriteAttributeString(XMLNodeConst.UploadStatusId, item.UploadStatusId);
                //User Node
                writer.WriteStartElement(XMLNodeConst.UserNode);
                // Writes one User node per item, for the account running now. FaxItem does not
                // hold other accounts' values, so their User nodes read from the file are absent
                // from this output.
                writer.WriteAttributeString(XMLNodeConst.UserName, Environment.UserName);
                // bool.ToString() gives "True" or "False", which ReadXml compares without regard
                // to case.
                writer.WriteAttributeString(XMLNodeConst.UnRead, item.UnRead.ToString());
                writer.WriteAttributeString(XMLNodeConst.Flag, item.Flag.ToString());
                writer.WriteEndElement();
                //Image Node
                if (item.ImageList != null)
                {
                    // Images follow the User node here; ReadXml accepts children in either order.
                    for (int i = 0; i < item.ImageList.Count; i++)
                    {
                        writer.WriteStartElement(XMLNodeConst.Image);
                        writer.WriteAttributeString(XMLNodeConst.Path, item.ImageList[i]);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Edits the history file in place with XmlDocument and changes only the nodes that its XPaths
    /// select, so other accounts' User nodes are left as they are. Every edit except AddUserNodes
    /// ends by refreshing the hidden backup.
    /// </summary>
    public class ModifyFaxHistory
    {
        string _path;
        /// <summary>
        /// Path of the hidden backup copy that Xml2Object falls back to.
        /// </summary>
        string _bpath;
        /// <summary>
        /// 初始化類別
        /// </summary>
        /// <param name="path">設定XML路徑</param>
        public ModifyFaxHistory(string path)
        {
            _path = path;
            var fileName = Path.GetFileNameWithoutExtension(_path);
            // Inserts "_bk" before the extension, e.g. C:\data\history.xml becomes
            // C:\data\history_bk.xml. Xml2Object builds the same name on its own, so the two must
            // stay in step.
            _bpath = Path.Combine(Path.GetDirectoryName(_path), fileName + "_bk" + Path.GetExtension(_path));
        }

        #region PublicMethod
        /// <summary>
        /// Modify xml
        /// </summary>
        /// <param name="xPath"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool ModifyAttribute(string xPath, string name, string value)
        {
            // Returns true whenever no exception occurs, even when xPath matches nothing and the
            // file is rewritten unchanged. Any load, save, copy or permission error gives false.
            bool result = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps Load from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(_path);
                XmlNode node = doc.SelectSingleNode(xPath);
                if (node != null)
                {
                    // The cast assumes xPath selects an element; an attribute or text node throws,
                    // and the method returns false.
                    XmlElement xe = (XmlElement)node;
                    xe.SetAttribute(name, value);
                }
                // The main file is saved before the backup is refreshed, so the backup copies the
                // edited version.
                SaveXml(_path, doc);

                //backup file
                File.Delete(_bpath);
                // The old backup is deleted first so the copy creates a new file. That file then
                // takes the main file's attributes plus Hidden.
                File.Copy(_path, _bpath, true);
                var attributes = File.GetAttributes(_path);
                File.SetAttributes(_bpath, attributes | FileAttributes.Hidden);

                // Access is granted on the newly created backup file.
                SetEveryone(_bpath);
                result = true;

            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Save xml
        /// </summary>
        /// <param name="xmlPath"></param>
        /// <param name="doc"></param>
        public void SaveXml(string xmlPath, XmlDocument doc)
        {
            // The document is written to memory first, so a failure in Save occurs before the
            // target file is opened or truncated.
            MemoryStream ms = new MemoryStream();
            doc.Save(ms);

            // OpenOrCreate does not truncate, hence SetLength(0) below. FileShare.None shuts out
            // other readers and writers during the write, and WriteThrough asks the OS not to
            // delay the write in its cache.
            using (FileStream fStream = new FileStream(xmlPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 8, FileOptions.WriteThrough))
                using (StreamWriter wstream = new StreamWriter(fStream))
                {
                    wstream.BaseStream.SetLength(0);

                    // Decodes the saved bytes as UTF-8 and writes them back. ms.Length bounds the
                    // read because GetBuffer can be longer than the data, and WriteLine adds a
                    // trailing newline.
                    wstream.WriteLine(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                    wstream.Flush();
                    wstream.Close();
                    fStream.Close();
                }
        }

        /// <summary>
        /// Add user nodes
        /// </summary>
        /// <param name="xPath"></param>
        public void AddUserNodes(List<string> xPath)
        {
            // Adds a User node for this account under each element the XPaths match, using the
            // same defaults ReadXml assumes (UnRead True, Flag False). Paths that match nothing
            // are skipped. Unlike the other edits, it refreshes neither the backup nor the
            // permissions, and all errors are swallowed.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(_path);
                foreach (string path in xPath)
                {
                    XmlNode node = doc.SelectSingleNode(path);
                    if (node == null)
                        continue;
                    XmlElement xe = doc.CreateElement(XMLNodeConst.UserNode);
                    node.AppendChild(xe);
                    xe.SetAttribute(XMLNodeConst.UserName, Environment.UserName);
                    xe.SetAttribute(XMLNodeConst.UnRead, true.ToString());
                    xe.SetAttribute(XMLNodeConst.Flag, false.ToString());
                }
                SaveXml(_path, doc);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Set Sort
        /// </summary>
        /// <param name="path"></param>
        /// <param name="sortIndex"></param>
        public void SetSortNode(string path, int sortIndex)
        {
            // path should select this account's UserSort node. When it matches nothing, a new
            // UserSort is created for this account with SortIndex 0; the sortIndex argument is
            // written only to an existing node.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(_path);
                XmlNode node = doc.SelectSingleNode(path);

                //File  create usersort node
                if (node == null)
                {
                    XmlElement xe = doc.CreateElement(XMLNodeConst.SortNode);
                    XmlElement parentNode = (XmlElement)doc.SelectSingleNode("FaxHistorys/HistoryManager");
                    // Prepended, so it sits before the FaxItem elements. If HistoryManager is
                    // missing this line throws, and the catch ends the call without saving.
                    parentNode.PrependChild(xe);
                    xe.SetAttribute(XMLNodeConst.UserName, Environment.UserName);
                    xe.SetAttribute(XMLNodeConst.SortIndex, Convert.ToString(0));
                }
                else
                {
                    XmlElement xe = (XmlElement)node;
                    xe.SetAttribute(XMLNodeConst.SortIndex, Convert.ToString(sortIndex));
                }

                SaveXml(_path, doc);
                // Unlike the other edits, this one also reapplies permissions to the main file.
                SetEveryone(_path);

                //backup file
                File.Delete(_bpath);
                File.Copy(_path, _bpath, true);
                var attributes = File.GetAttributes(_path);
                File.SetAttributes(_bpath, attributes | FileAttributes.Hidden);

                SetEveryone(_bpath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write xml
        /// </summary>
        /// <param name="item"></param>
        public void WriteHistory(FaxItem item)
        {
            // Adds item as a new FaxItem element unless one with the same Filename already exists;
            // in both cases the file is saved again and the backup refreshed.
            XmlDocument newDoc = new XmlDocument();
            //if file don't exist, it will crete a new one.
            if (!File.Exists(_path))
            {
                // Builds the minimal <FaxHistorys><HistoryManager/></FaxHistorys> skeleton that
                // ReadXml and the XPaths below expect.
                XmlDeclaration firstNode = newDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                newDoc.AppendChild(firstNode);
                XmlElement root = newDoc.CreateElement(XMLNodeConst.XmlRoot);
                newDoc.AppendChild(root);
                XmlElement xe = newDoc.CreateElement(XMLNodeConst.XmlHistoryManagerElement);
                root.AppendChild(xe);
                // This save runs outside the try, so a failure to create the new file reaches the
                // caller.
                SaveXml(_path, newDoc);
            }

            SetEveryone(_path);

            //Add new node in serialization object
            FaxHistoryManager manager = new FaxHistoryManager();
            // Loading through Xml2Object restores the main file from the backup when the main file
            // fails to deserialize, before the DOM below reads it. The item added to manager stays
            // in memory only; the file gains it through the DOM edit.
            manager.InitHistory(_path);
            manager.AddNewFaxItem(item);

            try
            {
                //Find the node of this file
                string xpath = string.Format(item.Filename.Contains("'") ? "FaxHistorys/HistoryManager/FaxItem[@Filename=\"{0}\"]" : "FaxHistorys/HistoryManager/FaxItem[@Filename='{0}']", item.Filename);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(_path);
                XmlNode attributenode = doc.SelectSingleNode(xpath);
                // A match means this fax is already recorded, so nothing is added.
                if (attributenode == null)
                {
                    // Throws if the skeleton path is missing; the catch then leaves the file
                    // unchanged.
                    XmlElement parentnode = (XmlElement)doc.SelectSingleNode("FaxHistorys/HistoryManager");
                    XmlElement xe = doc.CreateElement(XMLNodeConst.XmlFaxItemElement);
                    parentnode.AppendChild(xe);
                    xe.SetAttribute(XMLNodeConst.ReceiveTime, item.ReceiveTime);
                    xe.SetAttribute(XMLNodeConst.Sender, item.Sender);
                    xe.SetAttribute(XMLNodeConst.Receiver, item.Receiver);
                    xe.SetAttribute(XMLNodeConst.Filename, item.Filename);
                    xe.SetAttribute(XMLNodeConst.FileType, item.FileType);
                    xe.SetAttribute(XMLNodeConst.PageCount, item.PageCount.ToString());
                    xe.SetAttribute(XMLNodeConst.DataSize, item.DataSize);
                    xe.SetAttribute(XMLNodeConst.SaveFolder, item.Savefolder);
                    xe.SetAttribute(XMLNodeConst.UploadStatusId, item.UploadStatusId);

                    //Image Node
                    if (item.ImageList != null)
                    {
                        // Images are added before the User node, the reverse of WriteXml; ReadXml
                        // reads both orders.
                        for (int i = 0; i < item.ImageList.Count; i++)
                        {
                            XmlElement image = doc.CreateElement(XMLNodeConst.Image);
                            xe.AppendChild(image);
                            image.SetAttribute(XMLNodeConst.Path, item.ImageList[i]);
                        }
                    }
                    //UserName Node
                    XmlElement userNode = doc.CreateElement(XMLNodeConst.UserNode);
                    xe.AppendChild(userNode);
                    userNode.SetAttribute(XMLNodeConst.UserName, Environment.UserName);
                    userNode.SetAttribute(XMLNodeConst.UnRead, item.UnRead.ToString());
                    userNode.SetAttribute(XMLNodeConst.Flag, item.Flag.ToString());
                }

                SaveXml(_path, doc);

                //backup file
                File.Delete(_bpath);
                File.Copy(_path, _bpath, true);
                var attributes = File.GetAttributes(_path);
                File.SetAttributes(_bpath, attributes | FileAttributes.Hidden);

                SetEveryone(_bpath);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Delete Fax File
        /// </summary>
        /// <param name="filename"></param>
        public void DeleteHistory(string filename)
        {
            //Delete serialization node 
            FaxHistoryManager manager = new FaxHistoryManager();
            // Same load as WriteHistory, which restores a broken main file from the backup first.
            // The removal in memory is never saved; it only decides whether the DOM edit runs.
            manager.InitHistory(_path);
            
            // Only the first item with this Filename is removed. The break leaves the loop right
            // after the removal, so the enumerator never moves on over the changed list.
            bool notFound = true;
            foreach (FaxItem item in manager.Manager.History)
            {
                if (item.Filename == filename)
                {
                    manager.DelFaxItem(item);
                    notFound = false;
                    break;
                }
            }
            //Delete node
            if (!notFound)
            {
                // Same apostrophe rule as in WriteHistory.
                string xpath = string.Format(filename.Contains("'") ? "FaxHistorys/HistoryManager/FaxItem[@Filename=\"{0}\"]" : "FaxHistorys/HistoryManager/FaxItem[@Filename='{0}']", filename);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                try
                {
                    doc.Load(_path);
                    XmlNode node = doc.SelectSingleNode(xpath);
                    // If the DOM has no match this line throws, and the catch skips the save and
                    // the backup.
                    node.ParentNode.RemoveChild(node);
                    SaveXml(_path, doc);

                    //backup file
                    File.Delete(_bpath);
                    File.Copy(_path, _bpath, true);
                    var attributes = File.GetAttributes(_path);
                    File.SetAttributes(_bpath, attributes | FileAttributes.Hidden);

                    SetEveryone(_bpath);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Delete Fax Files
        /// </summary>
        /// <param name="faxItem"></param>
        public void DeleteHistory(List<FaxItem> faxItem)
        {
            //Delete serialization node 
            FaxHistoryManager manager = new FaxHistoryManager();
            // Unlike the single-name overload, this one queues an XPath for every requested item
            // whether or not it was found in memory; nodes that are missing are skipped later.
            manager.InitHistory(_path);
            List<string> listPath = new List<string>();

            foreach (FaxItem fax in faxItem) 
            {
                foreach (FaxItem item in manager.Manager.History)
                {
                    if (item.Filename == fax.Filename)
                    {
                        // The break stops enumeration right after the list changes; only the first
                        // match per name is removed.
                        manager.DelFaxItem(item);
                        break;
                    }
                }
                string path = string.Format(fax.Filename.Contains("'") ? "FaxHistorys/HistoryManager/FaxItem[@Filename=\"{0}\"]" : "FaxHistorys/HistoryManager/FaxItem[@Filename='{0}']", fax.Filename);
                listPath.Add(path);
            }

            
            //Delete node
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(_path);
                // Each path removes only its first matching FaxItem.
                foreach(string path in listPath)
                {
                    XmlNode node = doc.SelectSingleNode(path);
                    if (node != null)
                        node.ParentNode.RemoveChild(node);
                }
                // The save and backup run once for the whole batch, even when nothing was removed.
                SaveXml(_path, doc);
                //backup file
                File.Delete(_bpath);
                File.Copy(_path, _bpath, true);
                var attributes = File.GetAttributes(_path);
                File.SetAttributes(_bpath, attributes | FileAttributes.Hidden);

                SetEveryone(_bpath);
            }
            catch
            {
            }
            
        }
        /// <summary>
        /// Adds Allow FullControl rules for the well-known Everyone (World) SID and BUILTIN\Users
        /// to the file's ACL, so other accounts sharing the history can rewrite it. Any error, such
        /// as a missing file or missing rights, is ignored.
        /// </summary>
        public void SetEveryone(string path)
        {
            try
            {
                //Add Everyone and Users full control of the file.
                FileInfo fileInfo = new FileInfo(path);
                System.Security.AccessControl.FileSecurity fSecurity = fileInfo.GetAccessControl();
                System.Security.Principal.SecurityIdentifier worldSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
                System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(worldSid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                fSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                fileInfo.SetAccessControl(fSecurity);
            }
            catch
            {
            }
        }
        #endregion
    }
}
