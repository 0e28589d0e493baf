using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Calvomex.ModManager
{
    /// <summary>
    /// The copy of the app that already holds the single-instance mutex: asked to come forward
    /// over two named events, and ended when it does not answer.
    /// </summary>
    internal static class RunningCopy
    {
        public enum Reply { Answered, Silent }

        /// <summary>How long a second copy waits for the running one to answer.</summary>
        public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

        /// <summary>The event this copy sets whenever it is asked to come forward.</summary>
        public static EventWaitHandle CreateAnswer(string answerName)
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, answerName);
        }

        /// <summary>
        /// Signals the running copy and waits for its answer. <paramref name="answer"/> stays open
        /// when the copy was silent, so a late answer can still be seen.
        /// </summary>
        public static Reply Ask(string activationName, string answerName, TimeSpan timeout, out EventWaitHandle answer)
        {
            answer = null;
            EventWaitHandle activation;
            try
            {
                if (!EventWaitHandle.TryOpenExisting(activationName, out activation))
                    return Reply.Silent;
                // A copy without an answer event cannot say it is there; it is taken at its word.
                if (!EventWaitHandle.TryOpenExisting(answerName, out answer))
                {
                    using (activation) activation.Set();
                    return Reply.Answered;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A copy started with administrator rights cannot be reached from here; it is left alone.
                return Reply.Answered;
            }
            using (activation)
            {
                // The running copy sets its answer more than once per request; a leftover would
                // answer for it.
                answer.Reset();
                activation.Set();
            }
            if (!answer.WaitOne(timeout)) return Reply.Silent;
            answer.Dispose();
            answer = null;
            return Reply.Answered;
        }

        /// <summary>The other processes of this program in the current Windows session.</summary>
        public static List<Process> OthersInThisSession()
        {
            var others = new List<Process>();
            using (var current = Process.GetCurrentProcess())
            {
                foreach (var process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id && process.SessionId == current.SessionId) others.Add(process);
                    else process.Dispose();
                }
            }
            return others;
        }

        /// <summary>One copy for the log.</summary>
        public static string Describe(Process process)
        {
            try
            {
                return "process " + process.Id + ", started " + process.StartTime.ToString("yyyy-MM-dd HH:mm:ss")
                    + (process.Responding ? string.Empty : ", not responding");
            }
            catch (Exception)
            {
                // It may have exited meanwhile.
                return "process " + process.Id;
            }
        }

        /// <summary>Ends the copies and waits up to <paramref name="wait"/> for each to exit.</summary>
        public static void End(IEnumerable<Process> copies, TimeSpan wait)
        {
            foreach (var copy in copies)
            {
                try
                {
                    copy.Kill();
                    copy.WaitForExit((int)wait.TotalMilliseconds);
                }
                catch (Exception)
                {
                    // Already gone, or not ours to end; the caller learns which from the mutex.
                }
            }
        }
    }
}
