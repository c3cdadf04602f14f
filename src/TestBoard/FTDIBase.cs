/*
 * Turns non-OK status codes from the FTDI D2XX and FT4222 libraries into exceptions for FTDI-based
 * test boards. FT4222 statuses are wrapped in an FT4222Exception that also carries a converted
 * FT_STATUS, so a single catch for FTDIException handles both kinds. FTDICall and FT4222Call let a
 * subclass check a library result in one line.
 */
using System;
using FTD2XX_NET;
using System.Runtime.InteropServices;
using MelneVan.ThinClient.TestBoard.Manager;

namespace MelneVan.ThinClient.TestBoard
{
    [ComVisible(true)]
    public abstract class FTDIBase : TestBoardBase
    {
        public class FTDIException : System.IO.IOException
        {
            public FTDI.FT_STATUS ftStatus;
            public FTDIException(FTDI.FT_STATUS ftStatus, string message)
                :base(message)
            {
                this.ftStatus = ftStatus;
            }
        }

        public class FT4222Exception : FTDIException
        {
            public FT4222.FT4222_STATUS ft4222Status;
            public FT4222Exception(FT4222.FT4222_STATUS ftStatus, string message)
                :base(ToFT_STATUS(ftStatus), message)
            {
                this.ft4222Status = ftStatus;
            }

            public static FTDI.FT_STATUS ToFT_STATUS(FT4222.FT4222_STATUS ftStatus)
            {
                // Codes whose numeric value reaches FT_OTHER_ERROR are folded into FT_OTHER_ERROR.
                // Lower codes are cast across unchanged, keeping the same numeric value in the
                // FT_STATUS enum.
                if ((int)ftStatus >= (int)FTDI.FT_STATUS.FT_OTHER_ERROR)
                {
                    return FTDI.FT_STATUS.FT_OTHER_ERROR;
                }
                else
                {
                    return (FTDI.FT_STATUS)ftStatus;
                }
            }
        }

        public FTDIBase(TestBoardManager testBoardManager)
            : base(testBoardManager)
        {
        }

        /// <summary>
        /// The message delegate runs only when the status is not FT_OK, so building the text costs
        /// nothing on success.
        /// </summary>
        protected static void FTDICall(FTDI.FT_STATUS ftStatus, Func<FTDI.FT_STATUS, string> generateMessage)
        {
            if(ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new FTDIException(ftStatus, generateMessage(ftStatus));
            }
        }

        protected static void FT4222Call(FT4222.FT4222_STATUS ftStatus, Func<FT4222.FT4222_STATUS, string> generateMessage)
        {
            if(ftStatus != FT4222.FT4222_STATUS.FT4222_OK)
            {
                throw new FT4222Exception(ftStatus, generateMessage(ftStatus));
            }
        }
    }
}
