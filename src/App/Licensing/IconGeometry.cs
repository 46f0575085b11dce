/*
 * Holds the path data for ribbon icons as strings in the WPF/SVG path mini-language and returns
 * them as IconSpec values with four path slots, any of which may be null. GetGeometry first clamps
 * the requested level into 1..MaxLevel and then dispatches on the key. Each leveled key has its
 * own method whose switch picks one of five variants. The remaining keys return one fixed spec and
 * ignore the level. GetDefaultGeometry pairs this with the _defaultLevels table, and
 * IconRenderer.Render calls it, scaling every coordinate by sizeDip / 16.
 */
using System;
using System.Collections.Generic;

namespace App.Licensing
{
    /// <summary>
    /// Monochrome vector geometry for ribbon buttons.
    /// Leveled keys have five variants (1–5); the remaining keys have a single fixed geometry.
    /// </summary>
    public static class IconGeometry
    {
        /// <summary>
        /// Upper bound for the clamp in GetGeometry. Each leveled method handles 1 to 4 explicitly
        /// and sends everything else to its default branch, so with this value at 5 that branch
        /// means level 5.
        /// </summary>
        public const int MaxLevel = 5;

        /// <summary>
        /// Looks the key up in _defaultLevels. Keys without an entry get 1, including Help, About,
        /// Updates, LinkedIn and Feedback, whose geometry ignores the level anyway. For example,
        /// Preview returns 3 and Help returns 1.
        /// </summary>
        public static int GetDefaultLevel(IconKey key)
        {
            if (_defaultLevels.TryGetValue(key, out var level)) return level;
            return 1;
        }

        /// <summary>
        /// Combines the two lookups. For CopySource the default level is 5, so this returns
        /// CopySource(5). GetDefaultLevel never fails, so a key with no case in GetGeometry throws
        /// there instead.
        /// </summary>
        public static IconSpec GetDefaultGeometry(IconKey key) => GetGeometry(key, GetDefaultLevel(key));

        /// <summary>
        /// Out-of-range levels are clamped rather than rejected; only the key is validated.
        /// </summary>
        public static IconSpec GetGeometry(IconKey key, int level)
        {
            // Clamps the level: 0 or -3 becomes 1, 9 becomes 5, and 3 stays 3. Without this, each
            // method's default branch would also catch 0 and negative levels and hand back the
            // level-5 variant.
            int l = level < 1 ? 1 : (level > MaxLevel ? MaxLevel : level);

            switch (key)
            {
                case IconKey.CopySource:
                    return CopySource(l);
                case IconKey.StopMap:
                    return StopMap(l);
                case IconKey.ResetSettings:
                    return ResetSettings(l);
                case IconKey.Batch:
                    return Batch(l);
                case IconKey.Preview:
                    return Preview(l);
                case IconKey.History:
                    return History(l);
                case IconKey.Clearance:
                    return Clearance(l);
                case IconKey.Lineweight:
                    return Lineweight(l);
                case IconKey.Theme:
                    return Theme(l);
                // From here down, the keys have one fixed geometry and do not receive the clamped
                // level.
                case IconKey.Help:
                    return Help();
                case IconKey.About:
                    return About();
                case IconKey.Updates:
                    return Updates();
                case IconKey.LinkedIn:
                    return LinkedIn();
                case IconKey.Feedback:
                    return Feedback();
                default:
                    // Thrown for any IconKey value without a case, including integers cast to the
                    // enum. The exception propagates through GetDefaultGeometry and so out of
                    // IconRenderer.Render.
                    throw new ArgumentOutOfRangeException(nameof(key), key, "No geometry registered for icon key.");
            }
        }

        /// <summary>
        /// Slots one and four repeat the same circle of radius 5.5 centred at (8,8), drawn as two
        /// half arcs from x 2.5 to 13.5 and back. Slot three uses the dot idiom found throughout
        /// this class: move to the centre, step left by r, then draw two relative arcs of +2r and
        /// -2r to form a full circle of radius r. Here r is 0.9 at (8,11.4), so the dot spans x 7.1
        /// to 8.9.
        /// </summary>
        private static IconSpec Help()
        {
            return Spec(
                "M2.5,8 A5.5,5.5 0 1 0 13.5,8 A5.5,5.5 0 1 0 2.5,8 Z",
                "M6.1,6.2 C6.1,5.1 7,4.4 8,4.4 C9.1,4.4 9.9,5.1 9.9,6.1 C9.9,7 9.3,7.5 8.6,7.9 C8.2,8.2 8,8.5 8,9.2",
                "M8,11.4 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                "M2.5,8 A5.5,5.5 0 1 0 13.5,8 A5.5,5.5 0 1 0 2.5,8 Z");
        }

        /// <summary>
        /// Uses the same radius-5.5 circle as Help in slots one and four. Slot two is a vertical
        /// stroke from y 7.3 to 11.3, and slot three is a radius-0.9 dot at (8,4.9), just above
        /// that stroke.
        /// </summary>
        private static IconSpec About()
        {
            return Spec(
                "M2.5,8 A5.5,5.5 0 1 0 13.5,8 A5.5,5.5 0 1 0 2.5,8 Z",
                "M8,7.3 V11.3",
                "M8,4.9 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                "M2.5,8 A5.5,5.5 0 1 0 13.5,8 A5.5,5.5 0 1 0 2.5,8 Z");
        }

        /// <summary>
        /// Slot one is an open arc of radius 5.5 drawn the long way round (large-arc flag 1) from
        /// (12.4,4.6) to (13.5,8). Slot three is a small closed triangle that starts at the arc's
        /// first point. Slot two is a two-segment line from (8,5) down to (8,8) and then to
        /// (10.3,9.5).
        /// </summary>
        private static IconSpec Updates()
        {
            return Spec(
                "M12.4,4.6 A5.5,5.5 0 1 0 13.5,8",
                "M8,5 V8 L10.3,9.5",
                "M12.4,4.6 L14.9,2.9 L14.6,5.9 Z",
                "M2.5,8 A5.5,5.5 0 1 0 13.5,8 A5.5,5.5 0 1 0 2.5,8 Z");
        }

        /// <summary>
        /// Slots one and four are the same rounded square spanning 1.5 to 14.5, with a corner
        /// radius of 2.5. Slot two packs several subpaths into one string, each started by its own
        /// M, so a single pass draws all of them. Slot three is a radius-0.85 dot at (5,5.4).
        /// </summary>
        private static IconSpec LinkedIn()
        {
            return Spec(
                "M4,1.5 H12 A2.5,2.5 0 0 1 14.5,4 V12 A2.5,2.5 0 0 1 12,14.5 H4 A2.5,2.5 0 0 1 1.5,12 V4 A2.5,2.5 0 0 1 4,1.5 Z",
                "M5,7.6 V11.5 M7.6,11.5 V7.6 M7.6,8.9 C7.9,8.1 8.6,7.6 9.4,7.6 C10.5,7.6 11,8.3 11,9.4 V11.5",
                "M5,5.4 m-0.85,0 a0.85,0.85 0 1 0 1.7,0 a0.85,0.85 0 1 0 -1.7,0",
                "M4,1.5 H12 A2.5,2.5 0 0 1 14.5,4 V12 A2.5,2.5 0 0 1 12,14.5 H4 A2.5,2.5 0 0 1 1.5,12 V4 A2.5,2.5 0 0 1 4,1.5 Z");
        }

        /// <summary>
        /// Slot two is null; the renderer's AddPenPath and AddBrushPath return early on it. Slot
        /// three packs four radius-0.9 dots into one string, one M per dot. Slots one and four
        /// repeat the same closed outline.
        /// </summary>
        private static IconSpec Feedback()
        {
            return Spec(
                "M8,2.5 C4.4,2.5 1.5,5 1.5,8 C1.5,11 4.4,13.5 8,13.5 C8.9,13.5 9.5,12.9 9.5,12.2 C9.5,11.8 9.3,11.5 9.1,11.3 C8.9,11.1 8.8,10.9 8.8,10.6 C8.8,10 9.3,9.5 9.9,9.5 H11.5 C13.2,9.5 14.5,8.3 14.5,6.7 C14.5,4.2 11.6,2.5 8,2.5 Z",
                null,
                "M4.6,7 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 M6.4,4.6 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 M9.6,4.6 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0 M11.7,6.9 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                "M8,2.5 C4.4,2.5 1.5,5 1.5,8 C1.5,11 4.4,13.5 8,13.5 C8.9,13.5 9.5,12.9 9.5,12.2 C9.5,11.8 9.3,11.5 9.1,11.3 C8.9,11.1 8.8,10.9 8.8,10.6 C8.8,10 9.3,9.5 9.9,9.5 H11.5 C13.2,9.5 14.5,8.3 14.5,6.7 C14.5,4.2 11.6,2.5 8,2.5 Z");
        }

        /// <summary>
        /// Slot three is null in all five variants. This key's default level is 5.
        /// </summary>
        private static IconSpec CopySource(int level)
        {
            switch (level)
            {
                case 1:
                    return Spec(
                        "M1.5,4.5 H11.5 V14.5 H1.5 Z",
                        "M4.5,4.5 V1.5 H14.5 V11.5 H11.5",
                        null,
                        "M1.5,4.5 H11.5 V14.5 H1.5 Z");
                case 2:
                    return Spec(
                        "M2.5,2.5 H6.5 V6.5 H2.5 Z M9.5,2.5 H13.5 V6.5 H9.5 Z M2.5,9.5 H6.5 V13.5 H2.5 Z",
                        "M9.5,9.5 H13.5 V13.5 H9.5 Z",
                        null,
                        "M9.5,9.5 H13.5 V13.5 H9.5 Z");
                case 3:
                    return Spec(
                        "M1.5,3.5 H6.5 L8,5.5 H14.5 V13.5 H1.5 Z",
                        "M4.5,8.5 H11.5 M4.5,11 H9.5",
                        null,
                        "M1.5,3.5 H6.5 L8,5.5 H14.5 V13.5 H1.5 Z");
                case 4:
                    return Spec(
                        "M1.5,1.5 H14.5 V14.5 H1.5 Z M3.5,3.5 H7.5 V7.5 H3.5 Z",
                        "M8.5,8.5 H12.5 V12.5 H8.5 Z",
                        null,
                        "M8.5,8.5 H12.5 V12.5 H8.5 Z");
                // Also catches any level other than 1 to 4. After the clamp in GetGeometry, only 5
                // arrives here.
                default: // 5
                    return Spec(
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z M3.5,5.5 V3.5 H12.5 V12.5 H10.5",
                        "M5.5,3.5 V1.5 H14.5 V10.5 H12.5",
                        null,
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 1.
        /// </summary>
        private static IconSpec StopMap(int level)
        {
            switch (level)
            {
                case 1:
                    return Spec(
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z",
                        "M12.5,1.5 V7.5 M9.5,4.5 H15.5",
                        null,
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z");
                // Slot one is an open tray with no Z, so its top edge is missing. Slot four closes
                // the same corners with Z into a full rectangle from (2.5,8.5) to (13.5,13.5).
                case 2:
                    return Spec(
                        "M2.5,8.5 V13.5 H13.5 V8.5",
                        "M8,2 V6.5",
                        "M8,10.5 L5.4,6.9 H10.6 Z",
                        "M2.5,8.5 H13.5 V13.5 H2.5 Z");
                // Slots three and four are null. Slot one is four corner brackets around slot
                // two's plus sign, whose two 6-unit strokes cross at (8,8).
                case 3:
                    return Spec(
                        "M3.5,6 V3.5 H6 M10,3.5 H12.5 V6 M12.5,10 V12.5 H10 M6,12.5 H3.5 V10",
                        "M8,5 V11 M5,8 H11",
                        null,
                        null);
                case 4:
                    return Spec(
                        "M6.5,1.5 H14.5 V14.5 H6.5 Z",
                        "M1,8 H8.5",
                        "M11,8 L8.2,5.9 V10.1 Z",
                        "M6.5,1.5 H14.5 V14.5 H6.5 Z");
                default: // 5
                    return Spec(
                        "M1.5,6.5 H8.5 V13.5 H1.5 Z",
                        "M9,4.5 A2.5,2.5 0 1 1 14,4.5 A2.5,2.5 0 1 1 9,4.5 M11.5,7 V10.5",
                        "M11.5,4.5 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                        "M1.5,6.5 H8.5 V13.5 H1.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 2. Variants 1 and 3 set slots three and four to null, so
        /// they carry only two paths.
        /// </summary>
        private static IconSpec ResetSettings(int level)
        {
            switch (level)
            {
                case 1:
                    return Spec(
                        "M7,3.5 H14.5 M7,8 H14.5 M7,12.5 H14.5",
                        "M2.5,2.4 L3.6,1.5 V5.5 M2.2,6.9 C2.2,5.8 4.6,5.8 4.6,7 C4.6,7.9 2.2,8.9 2.2,10 H4.7 M2.2,10.5 C4.8,10.2 4.9,12.3 3.3,12.5 C4.9,12.7 4.8,14.8 2.2,14.5",
                        null,
                        null);
                // Slot three is a small triangle whose first point, (9.4,9.4), sits just off the
                // corner (9.5,9.5) of the square repeated in slot four. It lies at the end of the
                // short diagonal from (7.1,7.1) to (7.9,7.9) in slot two.
                case 2:
                    return Spec(
                        "M1.5,1.5 H6.5 V6.5 H1.5 Z M9.5,9.5 H14.5 V14.5 H9.5 Z",
                        "M3.1,2.9 L4.2,2 V6 M10.8,10.9 C10.8,9.8 13.2,9.8 13.2,11 C13.2,11.9 10.8,12.9 10.8,14 H13.3 M7.1,7.1 L7.9,7.9",
                        "M9.4,9.4 L8.9,7.3 L7.3,8.9 Z",
                        "M9.5,9.5 H14.5 V14.5 H9.5 Z");
                case 3:
                    return Spec(
                        "M6,2 L5,14 M11,2 L10,14",
                        "M2.5,5.5 H13.5 M2,10.5 H13",
                        null,
                        null);
                case 4:
                    return Spec(
                        "M1.5,1.5 H14.5 V10.5 H1.5 Z M2.5,10.5 V14 H7 V10.5 M8,10.5 V14 H13.5 V10.5",
                        "M4,11.3 L4.9,10.7 V13.9 M9.8,11.5 C9.8,10.7 11.7,10.7 11.7,11.6 C11.7,12.3 9.8,13 9.8,13.9 H11.8",
                        null,
                        "M2.5,10.5 H7 V14 H2.5 Z");
                // Slot one holds three radius-2.5 circles at (4,4.5), (12,4.5) and (8,12). Slot
                // four repeats only the last of them.
                default: // 5
                    return Spec(
                        "M4,4.5 m-2.5,0 a2.5,2.5 0 1 0 5,0 a2.5,2.5 0 1 0 -5,0 M12,4.5 m-2.5,0 a2.5,2.5 0 1 0 5,0 a2.5,2.5 0 1 0 -5,0 M8,12 m-2.5,0 a2.5,2.5 0 1 0 5,0 a2.5,2.5 0 1 0 -5,0",
                        "M3.3,3.9 L4.2,3.2 V6.1 M11,3.7 C11,2.9 13,2.9 13,3.8 C13,4.5 11,5.2 11,6.1 H13 M7,10.4 C9.1,10.2 9.2,11.8 7.9,12 C9.2,12.2 9.1,13.8 7,13.6",
                        null,
                        "M8,12 m-2.5,0 a2.5,2.5 0 1 0 5,0 a2.5,2.5 0 1 0 -5,0");
            }
        }

        /// <summary>
        /// This key's default level is 1.
        /// </summary>
        private static IconSpec Batch(int level)
        {
            switch (level)
            {
                case 1:
                    return Spec(
                        "M1.5,1.5 H14.5 V14.5 H1.5 Z M5.5,1.5 V14.5",
                        "M7.5,4.5 H12.5 M7.5,8 H12.5 M7.5,11.5 H12.5",
                        null,
                        "M1.5,1.5 H5.5 V14.5 H1.5 Z");
                // Slots two and four repeat the top pill: a straight run from x 4 to 9.5 with
                // radius-1.25 end caps, so it reaches from x 2.75 to 10.75 and from y 3.25 to
                // 5.75. The outer square and the two lower pills are in slot one.
                case 2:
                    return Spec(
                        "M1.5,1.5 H14.5 V14.5 H1.5 Z M4,6.75 H11.5 A1.25,1.25 0 0 1 11.5,9.25 H4 A1.25,1.25 0 0 1 4,6.75 Z M4,10.25 H8 A1.25,1.25 0 0 1 8,12.75 H4 A1.25,1.25 0 0 1 4,10.25 Z",
                        "M4,3.25 H9.5 A1.25,1.25 0 0 1 9.5,5.75 H4 A1.25,1.25 0 0 1 4,3.25 Z",
                        null,
                        "M4,3.25 H9.5 A1.25,1.25 0 0 1 9.5,5.75 H4 A1.25,1.25 0 0 1 4,3.25 Z");
                // Slot two is null. Slot three packs three radius-1 dots and one radius-1.6 dot at
                // (9.5,11.5) inside the radius-6.5 circle of slots one and four, which spans 1.5
                // to 14.5.
                case 3:
                    return Spec(
                        "M1.5,8 A6.5,6.5 0 1 0 14.5,8 A6.5,6.5 0 1 0 1.5,8 Z",
                        null,
                        "M5.2,5 m-1,0 a1,1 0 1 0 2,0 a1,1 0 1 0 -2,0 M8.3,4 m-1,0 a1,1 0 1 0 2,0 a1,1 0 1 0 -2,0 M11,5.8 m-1,0 a1,1 0 1 0 2,0 a1,1 0 1 0 -2,0 M9.5,11.5 m-1.6,0 a1.6,1.6 0 1 0 3.2,0 a1.6,1.6 0 1 0 -3.2,0",
                        "M1.5,8 A6.5,6.5 0 1 0 14.5,8 A6.5,6.5 0 1 0 1.5,8 Z");
                case 4:
                    return Spec(
                        "M9.5,1.5 H14.5 V14.5 H9.5 Z",
                        "M11,4 H13 M11,7 H13 M11,10 H13",
                        "M1.5,2 L7,7.5 L4.4,7.9 L5.8,11 L4.2,11.7 L2.8,8.6 L1.5,10 Z",
                        "M9.5,1.5 H14.5 V14.5 H9.5 Z");
                // Slot one is a closed five-vertex outline: along the top from (1.5,1.5) to
                // (8,1.5), to the point (14.5,8), then via (8,14.5) and (1.5,8) back to the start.
                // Slot three is a radius-1.2 dot at (4.7,4.7).
                default: // 5
                    return Spec(
                        "M1.5,1.5 H8 L14.5,8 L8,14.5 L1.5,8 Z",
                        null,
                        "M4.7,4.7 m-1.2,0 a1.2,1.2 0 1 0 2.4,0 a1.2,1.2 0 1 0 -2.4,0",
                        "M1.5,1.5 H8 L14.5,8 L8,14.5 L1.5,8 Z");
            }
        }

        /// <summary>
        /// This key's default level is 3.
        /// </summary>
        private static IconSpec Preview(int level)
        {
            switch (level)
            {
                case 1:
                    return Spec(
                        "M1.5,5 H9.5 V14.5 H1.5 Z M3.5,5 V2.5 H11.5 V12 H9.5",
                        "M13,2 V7 M10.5,4.5 H15.5",
                        null,
                        "M1.5,5 H9.5 V14.5 H1.5 Z");
                case 2:
                    return Spec(
                        "M1.5,1.5 H8.5 V11.5 H1.5 Z M10.5,9 H14.5 V13.5 H10.5 Z",
                        "M10.5,2.5 H14.5 V7 H10.5 Z",
                        null,
                        "M10.5,2.5 H14.5 V7 H10.5 Z");
                // Slot three is a four-tipped star of eight vertices centred on (12.8,4.5). Its
                // tips reach 2.6 units out on each axis: 10.2 to 15.4 across and 1.9 to 7.1 down.
                case 3:
                    return Spec(
                        "M1.5,1.5 H10.5 V14.5 H1.5 Z",
                        "M3.5,4.5 H8.5 M3.5,7.5 H8.5 M3.5,10.5 H6.5",
                        "M12.8,1.9 L13.7,3.6 L15.4,4.5 L13.7,5.4 L12.8,7.1 L11.9,5.4 L10.2,4.5 L11.9,3.6 Z",
                        "M1.5,1.5 H10.5 V14.5 H1.5 Z");
                // Uses the same star shape as variant 3 but smaller and centred on (13,13). Its
                // tips reach 1.9 out, from 11.1 to 14.9.
                case 4:
                    return Spec(
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z M3.5,5.5 V3.5 H12.5 V12.5 H10.5",
                        "M5.5,3.5 V1.5 H14.5 V10.5 H12.5",
                        "M13,11.1 L13.7,12.3 L14.9,13 L13.7,13.7 L13,14.9 L12.3,13.7 L11.1,13 L12.3,12.3 Z",
                        "M1.5,5.5 H10.5 V14.5 H1.5 Z");
                default: // 5
                    return Spec(
                        "M2.5,5.5 H13.5 V10.5 H2.5 Z M4.5,5.5 V1.5 H11.5 V5.5",
                        "M4.5,10.5 H11.5 V14 H4.5 Z",
                        "M12,8 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                        "M4.5,10.5 H11.5 V14 H4.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 3.
        /// </summary>
        private static IconSpec History(int level)
        {
            switch (level)
            {
                // Slot two is null. Slot four is not a copy of another slot: it is a radius-2.4
                // circle at (8,8) between the two arcs of slot one. Those arcs end at the
                // triangles in slot three.
                case 1:
                    return Spec(
                        "M5.2,3.8 A5,5 0 0 1 13,8 M10.8,12.2 A5,5 0 0 1 3,8",
                        null,
                        "M13,10.4 L11.4,7.2 H14.6 Z M3,5.6 L4.6,8.8 H1.4 Z",
                        "M8,8 m-2.4,0 a2.4,2.4 0 1 0 4.8,0 a2.4,2.4 0 1 0 -4.8,0");
                case 2:
                    return Spec(
                        "M1.5,1.5 H7 V9 H1.5 Z M9,7 H14.5 V14.5 H9 Z",
                        "M8.5,3.5 H11.5 M7.5,12.5 H4.5",
                        "M13.5,3.5 L11.3,1.9 V5.1 Z M2.5,12.5 L4.7,10.9 V14.1 Z",
                        "M9,7 H14.5 V14.5 H9 Z");
                case 3:
                    return Spec(
                        "M5.5,5 H10.5 V11 H5.5 Z",
                        "M2.8,5 A6,6 0 0 1 13.2,5 M13.2,11 A6,6 0 0 1 2.8,11",
                        "M13.2,7.6 L11.5,4.9 H14.9 Z M2.8,8.4 L4.5,11.1 H1.1 Z",
                        "M5.5,5 H10.5 V11 H5.5 Z");
                // Slot two is a radius-3 arc from (9.6,13.3) to (15,11.5). The triangle in slot
                // three sits near its end, at x up to 15.5.
                case 4:
                    return Spec(
                        "M1.5,1.5 H10.5 V14.5 H1.5 Z",
                        "M9.6,13.3 A3,3 0 1 1 15,11.5",
                        "M14.7,13.8 L13.3,11.2 L15.5,11.4 Z",
                        "M1.5,1.5 H10.5 V14.5 H1.5 Z");
                default: // 5
                    return Spec(
                        "M1.5,1.5 H14.5 V5.5 H1.5 Z M1.5,10.5 H14.5 V14.5 H1.5 Z",
                        "M5.5,8.3 V10 M10.5,7.7 V6",
                        "M5.5,6 L3.7,8.4 H7.3 Z M10.5,10 L12.3,7.6 H8.7 Z",
                        "M1.5,10.5 H14.5 V14.5 H1.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 4, the variant whose slot four is null.
        /// </summary>
        private static IconSpec Clearance(int level)
        {
            switch (level)
            {
                // Slot three holds two triangles with tips at y 1.5 and 14.5. They cap slot two's
                // vertical stroke, which runs from y 4.5 to 11.5 at x 13.5.
                case 1:
                    return Spec(
                        "M1.5,2 H11 V5 H1.5 Z M1.5,6.5 H11 V9.5 H1.5 Z M1.5,11 H11 V14 H1.5 Z",
                        "M13.5,4.5 V11.5",
                        "M13.5,1.5 L11.8,4.5 H15.2 Z M13.5,14.5 L11.8,11.5 H15.2 Z",
                        "M1.5,6.5 H11 V9.5 H1.5 Z");
                case 2:
                    return Spec(
                        "M1.5,2.5 H14.5 V13.5 H1.5 Z M1.5,5.5 H14.5 M1.5,9.5 H14.5 M6.5,5.5 V13.5",
                        null,
                        "M3.2,7.5 m-0.8,0 a0.8,0.8 0 1 0 1.6,0 a0.8,0.8 0 1 0 -1.6,0 M3.2,11.5 m-0.8,0 a0.8,0.8 0 1 0 1.6,0 a0.8,0.8 0 1 0 -1.6,0",
                        "M1.5,2.5 H14.5 V5.5 H1.5 Z");
                // Slot two combines four short tick strokes with a radius-2.1 circle at (12,12) in
                // one string. The radius-0.9 dot in slot three sits at that circle's centre.
                case 3:
                    return Spec(
                        "M1.5,1.5 H9.5 V11.5 H1.5 Z M3.5,4 H7.5 M3.5,6.5 H7.5",
                        "M12,9.8 V8.4 M12,14.2 V15.5 M9.9,12 H8.5 M14.1,12 H15.5 M12,12 m-2.1,0 a2.1,2.1 0 1 0 4.2,0 a2.1,2.1 0 1 0 -4.2,0",
                        "M12,12 m-0.9,0 a0.9,0.9 0 1 0 1.8,0 a0.9,0.9 0 1 0 -1.8,0",
                        "M1.5,1.5 H9.5 V11.5 H1.5 Z");
                case 4:
                    return Spec(
                        "M4,3 H9.5 M4,7 H9.5 M4,11 H7.5",
                        "M13.6,1.6 L14.9,2.9 L9.6,8.2 L7.6,8.9 L8.3,6.9 Z",
                        "M2.3,3 m-0.85,0 a0.85,0.85 0 1 0 1.7,0 a0.85,0.85 0 1 0 -1.7,0 M2.3,7 m-0.85,0 a0.85,0.85 0 1 0 1.7,0 a0.85,0.85 0 1 0 -1.7,0 M2.3,11 m-0.85,0 a0.85,0.85 0 1 0 1.7,0 a0.85,0.85 0 1 0 -1.7,0",
                        null);
                default: // 5
                    return Spec(
                        "M1.5,1.5 H14.5 V9.5 H1.5 Z M6.5,9.5 V13 H10 V9.5 M10.5,9.5 V13 H14 V9.5",
                        "M2.5,9.5 V13 H6 V9.5",
                        null,
                        "M2.5,9.5 H6 V13 H2.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 5.
        /// </summary>
        private static IconSpec Lineweight(int level)
        {
            switch (level)
            {
                // Slot one is a rectangle outline left open on the right side between y 5 and 11.
                // Slot two's stroke at y 8, from x 5.5 to 11.5, passes through that gap toward the
                // triangle in slot three, whose tip is at x 15. Slot four is the same rectangle
                // closed.
                case 1:
                    return Spec(
                        "M10.5,5 V1.5 H1.5 V14.5 H10.5 V11",
                        "M5.5,8 H11.5",
                        "M15,8 L11.6,5.5 V10.5 Z",
                        "M1.5,1.5 H10.5 V14.5 H1.5 Z");
                case 2:
                    return Spec(
                        "M2.5,9 V13.5 H13.5 V9",
                        "M8,3.8 V10.5",
                        "M8,1.5 L10.4,4.9 H5.6 Z",
                        "M2.5,9 H13.5 V13.5 H2.5 Z");
                case 3:
                    return Spec(
                        "M1.5,1.5 H6.5 V7 H1.5 Z M1.5,9 H6.5 V14.5 H1.5 Z",
                        "M8,8 H11.8",
                        "M14.5,8 L11.7,5.9 V10.1 Z",
                        "M1.5,1.5 H6.5 V7 H1.5 Z");
                case 4:
                    return Spec(
                        "M2.5,1.5 H10.5 L13.5,4.5 V14.5 H2.5 Z M10.5,1.5 V4.5 H13.5",
                        "M5.5,9 H11",
                        "M13.8,9 L11.2,7.1 V10.9 Z",
                        "M2.5,1.5 H10.5 L13.5,4.5 V14.5 H2.5 Z");
                default: // 5
                    return Spec(
                        "M4.5,6.5 H11.5 V13.5 H4.5 Z",
                        "M7.5,10.5 L12.3,5.7",
                        "M14.2,3.8 L11.7,4.2 L13.8,6.3 Z",
                        "M4.5,6.5 H11.5 V13.5 H4.5 Z");
            }
        }

        /// <summary>
        /// This key's default level is 3.
        /// </summary>
        private static IconSpec Theme(int level)
        {
            switch (level)
            {
                // Slot two holds eight rays of about 2 units that start on or near the radius-4.5
                // circle of slots one and four and point outward. Slot three is a radius-1.6 dot
                // at the centre.
                case 1:
                    return Spec(
                        "M3.5,8 A4.5,4.5 0 1 0 12.5,8 A4.5,4.5 0 1 0 3.5,8 Z",
                        "M8,3.5 V1.5 M8,12.5 V14.5 M12.5,8 H14.5 M3.5,8 H1.5 M11.2,4.8 L12.6,3.4 M11.2,11.2 L12.6,12.6 M4.8,11.2 L3.4,12.6 M4.8,4.8 L3.4,3.4",
                        "M8,8 m-1.6,0 a1.6,1.6 0 1 0 3.2,0 a1.6,1.6 0 1 0 -3.2,0",
                        "M3.5,8 A4.5,4.5 0 1 0 12.5,8 A4.5,4.5 0 1 0 3.5,8 Z");
                // Variants 2 and 3 mirror each other. Each has three 12-unit lines, horizontal
                // here and vertical in variant 3, with a radius-1.8 knob at a different position
                // on each line. Slots two and four are null in both.
                case 2:
                    return Spec(
                        "M2,3.5 H14 M2,8 H14 M2,12.5 H14",
                        null,
                        "M10.5,3.5 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 M5.5,8 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 M11.5,12.5 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0",
                        null);
                case 3:
                    return Spec(
                        "M3.5,2 V14 M8,2 V14 M12.5,2 V14",
                        null,
                        "M3.5,10.5 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 M8,4.5 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 M12.5,8 m-1.8,0 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0",
                        null);
                case 4:
                    return Spec(
                        "M4,3 H12 A2,2 0 0 1 12,7 H4 A2,2 0 0 1 4,3 Z M4,9 H12 A2,2 0 0 1 12,13 H4 A2,2 0 0 1 4,9 Z",
                        null,
                        "M11.5,5 m-1.5,0 a1.5,1.5 0 1 0 3,0 a1.5,1.5 0 1 0 -3,0 M4.5,11 m-1.5,0 a1.5,1.5 0 1 0 3,0 a1.5,1.5 0 1 0 -3,0",
                        "M4,3 H12 A2,2 0 0 1 12,7 H4 A2,2 0 0 1 4,3 Z");
                // Slot two adds four short ticks around the radius-5 circle plus a line from the
                // centre (8,8) out to (10.8,5.2). Slot three is a radius-1.2 dot over that centre.
                default: // 5
                    return Spec(
                        "M3,8 A5,5 0 1 0 13,8 A5,5 0 1 0 3,8 Z",
                        "M8,3 V1.5 M13,8 H14.5 M8,13 V14.5 M3,8 H1.5 M8,8 L10.8,5.2",
                        "M8,8 m-1.2,0 a1.2,1.2 0 1 0 2.4,0 a1.2,1.2 0 1 0 -2.4,0",
                        "M3,8 A5,5 0 1 0 13,8 A5,5 0 1 0 3,8 Z");
            }
        }

        /// <summary>
        /// Passes the four slots positionally to the IconSpec constructor; null slots are passed
        /// through unchanged.
        /// </summary>
        private static IconSpec Spec(string p1, string p2, string p3, string p4)
            => new IconSpec(p1, p2, p3, p4);

        /// <summary>
        /// Default level per leveled key, read only by GetDefaultLevel. Keys absent here fall back
        /// to 1. Each value here lies within 1..MaxLevel, and any value outside that range would
        /// still be clamped by GetGeometry.
        /// </summary>
        private static readonly Dictionary<IconKey, int> _defaultLevels = new Dictionary<IconKey, int>
        {
            { IconKey.CopySource, 5 },
            { IconKey.StopMap, 1 },
            { IconKey.ResetSettings, 2 },
            { IconKey.Batch, 1 },
            { IconKey.Preview, 3 },
            { IconKey.History, 3 },
            { IconKey.Clearance, 4 },
            { IconKey.Lineweight, 5 },
            { IconKey.Theme, 3 }
        };
    }
}
