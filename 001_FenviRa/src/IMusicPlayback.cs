using System;

namespace FenviRa
{
    // the audio object's lifecycle contract: play from its start, stop a play
    // that is in progress, expose position and duration, and dispose.
    internal interface IMusicPlayback : IDisposable {
        int DurationMilliseconds { get; }
        int PositionMilliseconds { get; }
        bool Playing { get; }
        /// <summary>
        /// Playback restarts at position zero rather than resuming where it stopped.
        /// </summary>
        void PlayFromStart();
        void Stop();
    }

}
