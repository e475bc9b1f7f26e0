/*
 * Holds the serializable options for emailing a document: the mail client name, a debug flag and a
 * buffer size. The client defaults to the Outlook constant and the buffer to 4096 bytes. The
 * setters store any value without checks.
 */
using System;

namespace LormeLin
{
    [Serializable]
   public class EmailSetting
    {
       /// <summary>
       /// Repeats the field initializers, so a new instance gets the same defaults either way.
       /// </summary>
       public EmailSetting()
       {
           emailClientType = EmailClient_OutLook;
           isDebug = false;
           bufferSize = EmailSetting.Default_Buffer_size;
       }


       public const string EmailClient_OutLook = "outlook";
       public const string EmailClient_LotusNotes = "lotusnotes";
       public const int Default_Buffer_size = 4096;
       
        private  bool isDebug ;

        public bool IsDebug
        {
            get { return isDebug; }
            set { isDebug = value; }
        }
        private string emailClientType = "outlook";

        public string EmailClientType
        {
            get { return emailClientType; }
            set { emailClientType = value; }
        }

        private int bufferSize = Default_Buffer_size;
        
        public int BufferSize
        {
            get { return bufferSize; }
            set { bufferSize = value; }
        }
        

    }
}
