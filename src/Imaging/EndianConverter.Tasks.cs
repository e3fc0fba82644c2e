using System;
using System.Threading.Tasks;

namespace Imaging
{
    public static partial class EndianConverter
    {
        /// <summary>Runs the action on the thread pool; the task ends when it returns or throws.</summary>
        public static Task RunInBackground(Action action)
        {
            return Task.Run(action);
        }
    }
}
