// Stand-in for the outside library Telderix.Applications.Common: RetryManager allows the first
// attempt, and a further one only when the last attempt was marked for retry, up to three.
using System.Data.SqlClient;

namespace Telderix.Applications.Common
{
    public class RetryManager
    {
        private const int MaxAttempts = 3;
        private const int DeadlockErrorNumber = 1205;
        private int attempts;
        private bool retryRequested;

        public bool ShouldAttempt()
        {
            return attempts == 0 || (retryRequested && attempts < MaxAttempts);
        }

        public void BeginAttempt()
        {
            attempts++;
            retryRequested = false;
        }

        public bool WasDeadlocked(SqlException ex)
        {
            return ex.Number == DeadlockErrorNumber;
        }

        internal void RequestRetry()
        {
            retryRequested = true;
        }
    }
}
