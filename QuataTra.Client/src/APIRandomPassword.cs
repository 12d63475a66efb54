/*
 * Holds a generated password string and drops that reference on Dispose; once the first call has
 * run, later Dispose calls do nothing.
 */
using System;

namespace QuataTra.Client
{
    public class APIRandomPassword :APIBase, IDisposable
    {
        private bool disposedValue;

        public string Password { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes the cleanup run once; when disposing is false, only the flag is
            // set and Password is left as it is.
            if (!disposedValue)
            {
                if (disposing)
                {
                    Password = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
