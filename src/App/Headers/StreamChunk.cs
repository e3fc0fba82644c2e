/*
 * Mutable state for one chunk: a buffer, its data runs, a cursor, counters and a best score.
 */
using System;
using System.Collections.Generic;



namespace App.Headers
{
    public class StreamChunk
    {
        /// <summary>
        /// Begins at the largest value a long can hold, not zero.
        /// </summary>
        public long BestScore = long.MaxValue;
        public byte[] Buffer;

        /// <summary>
        /// Null until assigned; no list is created here.
        /// </summary>
        public List<DataRun> Blocks;

        public long Cursor;

        public int Attempts;

        public long Budget;

        public long Pending;
    }





}
