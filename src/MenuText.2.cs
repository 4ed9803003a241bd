/*
 * Holds the settings item ids with their labels in two nested tables, keyed first by language code
 * and then by item id. `Label` passes a key together with both tables to `ModsMenuTag.Label`.
 */
using System.Collections.Generic;
using MycopunkShared;

namespace MycopunkHealthNumbers
{
    // Display names and descriptions for the settings item ids, by language.
    internal static class MenuText
    {
        /// <summary>
        /// The same key is used to look up both the name and the description, so a new setting id
        /// needs entries under that exact key in the tables.
        /// </summary>
        public static object[] Label(string key)
            => ModsMenuTag.Label(key, Names, Descriptions);

        /// <summary>
        /// The "en" and "ja" tables have the same nine ids. A new item must be added to each
        /// language, or that language has no name for it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Names
            = new Dictionary<string, Dictionary<string, string>>
            {
                ["en"] = new Dictionary<string, string> {
                    ["health.enabled"]     = "Show health numbers",
                    ["health.dead"]        = "Hide while dead",
                    ["health.bar"]         = "Hide with the health bar",
                    ["health.bold"]        = "Bold",
                    ["health.color"]       = "Text colour",
                    ["health.shadow"]      = "Shadow",
                    ["health.teammates"]   = "Teammates' health",
                    ["health.name_color"]  = "Teammates: name color",
                    ["health.damage_log"]  = "Damage log (debug)",
                },
                ["ja"] = new Dictionary<string, string> {
                    ["health.enabled"]     = "体力を数値で表示",
                    ["health.dead"]        = "死亡中は非表示",
                    ["health.bar"]         = "体力バーと一緒に隠す",
                    ["health.bold"]        = "太字",
                    ["health.color"]       = "文字の色",
                    ["health.shadow"]      = "文字の影",
                    ["health.teammates"]   = "味方の体力を表示",
                    ["health.name_color"]  = "味方の名前と同じ色",
                    ["health.damage_log"]  = "被ダメージログ（デバッグ）",
                },
            };

        /// <summary>
        /// Only "ja" has descriptions; there is no "en" table. Each key matches an id in `Names`.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Descriptions
            = new Dictionary<string, Dictionary<string, string>>
            {
                ["ja"] = new Dictionary<string, string> {
                    ["health.enabled"]     = "体力を数値で表示します。",
                    ["health.dead"]        = "死亡している間は数値を表示しません。",
                    ["health.bar"]         = "Anchor が HealthBar のとき、メニューや HUD 非表示などで体力バーが隠れる間は数値も隠します。",
                    ["health.bold"]        = "文字を太字にします。",
                    ["health.color"]       = "数値の文字の色です。不透明度は設定ファイルの値のままです。",
                    ["health.shadow"]      = "文字の後ろに影を付け、読みやすくします。",
                    ["health.teammates"]   = "味方 HUD の名前の下に現在の体力と最大体力を表示します。自分だけがこの Mod を入れれば使えます。",
                    ["health.name_color"]  = "味方の名前と同じ色で数値を表示します。オフの場合は Style.Color を使います。",
                    ["health.damage_log"]  = "受けた攻撃の元のダメージ、属性、継続ダメージ、攻撃元、実際に減った体力、ワンパンガード（即死を防ぐ仕組み）の状態を BepInEx のログに記録します。",
                },
            };
    }
}
