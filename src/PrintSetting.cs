/*
 * Holds serializable print options: orientation, debug flag, printer name, copy count, buffer size
 * and paper size. The defaults are portrait, no debug, an empty printer name and paper size, one
 * copy and a 4096-byte buffer. The setters store any value without checks.
 */
using System;



namespace LormeLin
{
    [Serializable]
   public  class PrintSetting
    {

        public const int Default_Buffer_size = 4096;
        private bool isLandScape;

        private bool isDebug;

        public bool IsDebug
        {
            get { return isDebug; }
            set { isDebug = value; }
        }
        public bool IsLandScape
        {
            get { return isLandScape; }
            set { isLandScape = value; }
        }
        private string printerName = "";

        /// <summary>
        /// The copy count is a short, so values above 32767 cannot be stored.
        /// </summary>
        public short PrinteCopies
        {
            get { return printeCopies; }
            set { printeCopies = value; }
        }
        private short printeCopies = 1;

        public string PrinterName
        {
            get { return printerName; }
            set { printerName = value; }
        }
        private int bufferSize = Default_Buffer_size;
        public int BufferSize
        {
            get { return bufferSize; }
            set { bufferSize = value; }
        }
        private string papersize = "";
        public string PaperSize
        {
            get { return papersize; }
            set { papersize = value; }
        }
    }
}
