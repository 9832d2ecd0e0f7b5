/*
 * Maps any error result to ENOENT and any success to the zero Errno value.
 */
using Microsoft.FSharp.Core;
using Mono.Unix.Native;

namespace Service
{
    public static class Result
    {
        public static Errno toErrno<TOk, TError>(FSharpResult<TOk, TError> res)
        {
            return res.IsError ? Errno.ENOENT : default(Errno);
        }
    }
}
