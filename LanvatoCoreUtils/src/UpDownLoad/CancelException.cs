/*
 * Exception that a progress callback throws to abort a running transfer.
 */
using System;

namespace Lanvato.Core.Utils.UpDownLoad
{
    public class CancelException : Exception
    {
        public CancelException() { }
    }
    
}
