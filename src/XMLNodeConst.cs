/*
 * Names of the elements and attributes in the fax history XML, used both by FaxHistorys when it
 * serializes and by ModifyFaxHistory's XPath edits.
 */
using System;

namespace FaxHistoryManagerLib
{
    public static class XMLNodeConst
    {
        /// <summary>
        /// Some names differ from the property they hold: PageCount is stored as "Count", FileType
        /// as "Type" and DataSize as "Size". Changing any value stops existing files from loading
        /// correctly.
        /// </summary>
        public const string
            XmlRoot = "FaxHistorys",
            XmlHistoryManagerElement = "HistoryManager",
            XmlFaxItemElement = "FaxItem",
            Image = "Image",
            Path = "Path",
            ReceiveTime = "ReceiveTime",
            Sender = "Sender",
            Receiver = "Receiver",
            Filename = "Filename",
            UnRead = "UnRead",
            Flag = "Flag",
            PageCount = "Count",
            FileType = "Type",
            DataSize = "Size",
            SaveFolder = "SaveFolder",
            UploadStatusId = "UploadStatusId",
            SharePointServerUserName = "SharePointServerUserName",
            Password = "Password",
            UserNode = "User",
            UserName = "Name",
            SortNode = "UserSort",
            SortIndex = "SortIndex";
    }
}
