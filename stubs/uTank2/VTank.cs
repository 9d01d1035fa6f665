// Stand-in for the VTank plug-in (uTank2): a meta state, a nav route with a current point,
// macro on/off, the /vt commands it answers, and the helper calls other plug-ins make, which
// are recorded so a run can read them. It is not VTank.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace uTank2
{
    public enum eNavType { Circular = 1, Linear, Follow, Target, Once }

    public struct sPlayerInfoUpdate
    {
        public int PlayerID;
        public bool HasHealthInfo, HasManaInfo, HasStamInfo;
        public int curHealth, curMana, curStam, maxHealth, maxMana, maxStam;
    }

    public class VTank
    {
        public static VTank Current { get; private set; } = new VTank();
        public static VTank Reset() => Current = new VTank();

        public string MetaState { get; set; } = "Default";
        public bool MacroEnabled { get; set; }
        public eNavType NavType { get; set; } = eNavType.Circular;
        public List<double[]> Route { get; } = new List<double[]>();
        public int NavCurrent { get; private set; }
        public int NavNumPoints => Route.Count;

        /// <summary>Each helper call another plug-in made, in order, as text.</summary>
        public List<string> HelperCalls { get; } = new List<string>();

        /// <summary>Moves to the next route point; fails with no route loaded.</summary>
        public bool AdvanceWaypoint()
        {
            if (Route.Count == 0) return false;
            NavCurrent = (NavCurrent + 1) % Route.Count;
            return true;
        }

        /// <summary>A /vt command (without "/vt "); true when VTank knew it.</summary>
        public bool Command(string args)
        {
            string[] parts = args.Trim().Split(new[] { ' ' }, 2);
            switch (parts[0].ToLowerInvariant())
            {
                case "setmetastate" when parts.Length == 2:
                    MetaState = parts[1].Trim();
                    return true;
                case "start":
                    MacroEnabled = true;
                    return true;
                case "stop":
                    MacroEnabled = false;
                    return true;
                default:
                    return false;
            }
        }

        public void HelperPlayerUpdate(sPlayerInfoUpdate info) =>
            HelperCalls.Add($"PlayerUpdate {info.PlayerID} {info.curHealth}/{info.maxHealth} {info.curStam}/{info.maxStam} {info.curMana}/{info.maxMana}");

        public void LogCastAttempt(int spellId, int target, int skill) =>
            HelperCalls.Add($"CastAttempt {spellId} on {target} skill {skill}");

        public void LogSpellCast(int target, int spellId, int durationMs) =>
            HelperCalls.Add($"SpellCast {spellId} on {target} for {durationMs.ToString(CultureInfo.InvariantCulture)} ms");
    }
}
