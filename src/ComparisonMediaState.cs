/*
 * Holds one player's snapshot for a comparison view: title, position, duration, frame rate, pause
 * state and quality source, plus the generation pair it was taken under. An empty Unavailable
 * means the snapshot is usable.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO.Compression;
using System.Management;
using Microsoft.Win32;

namespace ZenneLia
{
    internal sealed class ComparisonMediaState
    {
        internal MainForm Player;
        internal int Generation;
        internal long EngineGeneration;
        internal string Title;
        internal string Unavailable;
        internal double Position;
        internal double Duration;
        internal double FrameRate;
        internal bool Paused;
        internal VideoQualitySource QualitySource;

        internal bool Available { get { return String.IsNullOrEmpty(Unavailable); } }
        internal bool IsCurrent
        {
            // Asks the owning player whether the stored Generation and EngineGeneration still
            // match; a snapshot with no player is never current.
            get { return Player != null && Player.IsComparisonTargetCurrent(Generation, EngineGeneration); }
        }
    }
}
