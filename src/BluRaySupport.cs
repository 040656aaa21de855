using System;

namespace ZenneLia
{
    /// <summary>
    /// Explains the engine's DVD and Blu-ray failures in Japanese. mpv's stream_bluray and
    /// stream_dvdnav log these lines at warn level or above; each may arrive with or without its
    /// "[bd] " / "[dvdnav] " prefix and trailing newline.
    /// </summary>
    public static class BluRaySupport
    {
        private const string KeyHint = "「ツール → Blu-rayの鍵・ライブラリ」で確認できます。";

        /// <summary>
        /// Returns the explanation for a disc failure line and null for every other line, including
        /// the follow-ups mpv prints after any failed open ("No protocol handler found…"), so that
        /// the explanation stays the last one shown.
        /// </summary>
        public static string DescribeDiagnostic(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return null;
            string line = message.Trim();
            if (Has(line, "AACS encryption detected but cannot find libaacs"))
                return "AACSで暗号化されたBlu-rayですが、復号ライブラリ libaacs が見つかりません。" + KeyHint;
            int aacs = line.IndexOf("AACS error:", StringComparison.OrdinalIgnoreCase);
            if (aacs >= 0)
            {
                if (Has(line, "missing config file"))
                    return "Blu-rayの鍵ファイル KEYDB.cfg が配置されていません。手元のKEYDB.cfgを「ツール → Blu-rayの鍵・ライブラリ」で配置してください。";
                if (Has(line, "no matching processing key") || Has(line, "no matching device key"))
                    return "KEYDB.cfgにこのディスクに対応する鍵がありません。ディスクに対応する鍵が必要です。" + KeyHint;
                if (Has(line, "certificate has been revoked"))
                    return "KEYDB.cfgのホスト証明書はこのディスクで失効しています。" + KeyHint;
                if (Has(line, "no valid certificate"))
                    return "KEYDB.cfgに有効なホスト証明書がありません。" + KeyHint;
                if (Has(line, "MMC"))
                    return "ドライブとのAACS認証に失敗しました。光学ドライブの接続と、ディスクが正しく入っているかを確認してください。";
                if (Has(line, "opening or reading of AACS files failed"))
                    return "ディスクのAACSファイルを読み込めませんでした。ディスクの傷や汚れ、コピーしたフォルダー・ISOの欠落を確認してください。";
                return "Blu-rayのAACS復号に失敗しました（" + line.Substring(aacs + 11).Trim() + "）。" + KeyHint;
            }
            if (Has(line, "BD+ encryption detected but cannot find libbdplus"))
                return "BD+で保護されたBlu-rayですが、libbdplus が見つかりません。BD+のディスクには追加の条件があります。";
            if (Has(line, "Cannot decrypt BD+ encryption"))
                return "BD+の保護を解除できませんでした。BD+のディスクには libbdplus と追加の設定が必要です。";
            if (Has(line, "Given stream is not a Blu-ray"))
                return "Blu-rayとして読み込めませんでした。BDMVフォルダーを含むディスク・フォルダー・ISOか確認してください。";
            if (Has(line, "Can't find any Blu-ray-compatible title"))
                return "再生できるBlu-rayタイトルが見つかりませんでした。ディスク構造を確認してください。BD-J等のディスクメニューは非対応です。";
            if (Has(line, "Couldn't open Blu-ray device"))
                return "Blu-rayを開けませんでした。ドライブにディスクが入っているか、BDMVフォルダー・ISOが壊れていないかを確認してください。";
            if (Has(line, "No Blu-ray device/location was specified"))
                return "Blu-rayのドライブまたは場所が指定されていません。";
            if (Has(line, "Couldn't start title") || Has(line, "Couldn't start playlist"))
                return "選んだBlu-rayタイトルを開始できませんでした。";
            // The colon keeps out "Couldn't open DVD device for writing", a dvd-speed warning.
            if (Has(line, "Couldn't open DVD device:"))
                return "DVDを開けませんでした。ドライブにディスクが入っているか、VIDEO_TSフォルダー・ISOが壊れていないかを確認してください。";
            if (Has(line, "couldn't select title") || Has(line, "Requested title not found"))
                return "選んだDVDタイトルが見つかりませんでした。";
            if (Has(line, "DVD menu support has been removed") || Has(line, "BluRay menu support has been removed"))
                return "ディスクメニューには対応していません。タイトルを選んで再生してください。";
            return null;
        }

        private static bool Has(string line, string text)
        {
            return line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
