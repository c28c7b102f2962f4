/*
 * Marker exception that ReadHeaders catches to return false for an unknown version.
 */
using System;

namespace AexReader
{
    class FalseException : Exception
    {
        public FalseException()
        {
        }
    }
}
