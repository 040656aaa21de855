using System;

namespace ZenneLia
{
    /// <summary>
    /// The reference timeline of the comparison window: video i shows reference time t at
    /// t + offsets[i].
    /// </summary>
    internal static class ComparisonTimeline
    {
        /// <summary>
        /// The reference times every video covers: start is the largest -offset (at least 0) and
        /// end the smallest Duration - offset. A(0, 60 s), B(+1.5, 100 s), C(-0.25, 30 s) give
        /// 0.25 to 30.25. Throws with a message for the user when there is no such span. It runs
        /// on every table refresh, so it only reads the states.
        /// </summary>
        public static void CommonRange(ComparisonMediaState[] states, double[] offsets, out double start, out double end)
        {
            if (states == null || offsets == null || states.Length == 0)
                throw new InvalidOperationException("ローカルの有限動画を2本以上開いてください。");
            if (states.Length != offsets.Length) throw new ArgumentException("動画と補正の数が一致しません。");
            start = 0;
            end = double.MaxValue;
            for (int i = 0; i < states.Length; i++)
            {
                double duration = states[i].Duration;
                if (!PlayerTime.IsFinite(duration) || duration <= 0 || !PlayerTime.IsFinite(offsets[i]))
                    throw new InvalidOperationException("長さまたは補正が不明な動画があります。");
                start = Math.Max(start, -offsets[i]);
                end = Math.Min(end, duration - offsets[i]);
            }
            if (end <= start)
                throw new InvalidOperationException("補正後の全動画に共通する範囲がありません。補正を確認してください。");
        }
    }
}
