/*
 * Defines an exception type for this library and a subtype for file operations, each forwarding
 * the three usual constructor forms to its base, so callers can catch either the specific case or
 * every ObsaTiaException.
 */
using System;

namespace Cyvitix.Base
{
    public class ObsaTiaException: Exception
    {
        public ObsaTiaException()
        {
        }

        public ObsaTiaException(String msg)
            : base(msg)
        {
        }

        public ObsaTiaException(String msg, Exception inner)
            : base(msg, inner)
        {
        }

    }

    public class UnsupportedFileOperationException : ObsaTiaException
    {
        public UnsupportedFileOperationException()
        {
        }

        public UnsupportedFileOperationException(String msg)
            : base(msg)
        {
        }

        public UnsupportedFileOperationException(String msg, Exception inner)
            : base(msg, inner)
        {
        }

    }


}
