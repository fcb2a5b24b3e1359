/*
 * An exception that carries a native VELTEREXErrorCode together with its message text. The message
 * is also passed to the base class, so Message and ErrorMessage return the same text.
 */
namespace SelroLix.VSPC
{
    using System;
    using System.ComponentModel;

    [Description("VELTEREXControl exception class")]
    internal class VELTEREXException : Exception
    {
        private VELTEREXErrorCode FErrorCode;
        private string FErrorMessage;

        public VELTEREXException(VELTEREXErrorCode FTErrorCode, string FTErrorMessage) : base(FTErrorMessage)
        {
            this.FErrorCode = FTErrorCode;
            this.FErrorMessage = FTErrorMessage;
        }

        public VELTEREXErrorCode ErrorCode
        {
            get
            {
                return this.FErrorCode;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return this.FErrorMessage;
            }
        }
    }
}
