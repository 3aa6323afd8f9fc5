/*
 * Carries the outcome of a file operation as an error code, which defaults to OK, and an optional
 * exception; FileResponseData adds a typed result alongside them.
 */
using System;

namespace Lanvato.Core.Utils{
    public class FileResponse{
        public FileErrorCode Code;
        public Exception ErrorException;

        public FileResponse(FileErrorCode errorCode = FileErrorCode.OK, Exception exception = null){
            Code = errorCode;
            ErrorException = exception;
        }
    }

    public class FileResponseData<T> : FileResponse{
        public T Data;

        public FileResponseData(T data, FileErrorCode errorCode = FileErrorCode.OK, Exception exception = null) : base(errorCode, exception){
            Data = data;
        }
    }
}
