// Stand-in for Outlook (Microsoft.Office.Interop.Outlook), a host program that is not rebuilt here. A mail item
// takes copies of its attachments; Display shows the composed mail as one line on standard output that names
// each attachment and its path. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public enum OlAttachmentType
    {
        olByValue = 1
    }

    public class Application
    {
        public object CreateItem(OlItemType itemType)
        {
            return new MailItem();
        }
    }

    public class MailItem
    {
        public readonly Attachments Attachments = new Attachments();

        public void Display(object modal)
        {
            Console.WriteLine("Mail: " + string.Join(", ", Attachments.Items.Select(a => a.DisplayName + " (" + a.Source + ", " + a.Content.Length + " bytes)")));
        }
    }

    public class Attachments
    {
        internal readonly List<Attachment> Items = new List<Attachment>();

        public void Add(object source, object type, object position, object displayName)
        {
            Items.Add(new Attachment
            {
                Source = (string)source,
                DisplayName = (string)displayName,
                Content = File.ReadAllBytes((string)source)
            });
        }
    }

    public class Attachment
    {
        public string Source;
        public string DisplayName;
        public byte[] Content;
    }
}
