namespace Core
{
    /// <summary>
    /// Maps the progress of one step (0..100) into that step's part of the whole job's progress.
    /// </summary>
    public class JobProgressHelper
    {
        private int _start;
        private int _end = 100;

        /// <summary>
        /// The current step runs from start to end percent of the whole job.
        /// </summary>
        public void SetupFlags(int start, int end)
        {
            _start = start;
            _end = end;
        }

        /// <summary>
        /// The whole job's percent when the current step is percentComplete done; e.g. 50 in a
        /// step from 40 to 60 gives 50.
        /// </summary>
        public int GetTotalProgressComplete(int percentComplete)
        {
            return _start + (_end - _start) * percentComplete / 100;
        }

        /// <summary>
        /// Percent of a task done after current of total items, e.g. 3 of 4 gives 75.
        /// </summary>
        public static int CalculatePercentCompleteForCurrentTask(int total, int current)
        {
            return current * 100 / total;
        }
    }
}
