using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EngineFlames
{
    internal static class Feed
    {
        /// <summary>
        /// Each of these is 0 until asked, then 1 for yes and -1 for no.
        /// </summary>
        private static int fuels, jets;
        private static float jetsAsked;
        private static int plasma;

        /// <summary>Writes the jet settings into the volumetric mod.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Jets(float uneven, float wavers)
        {
            global::VolumetricExplosions.Settings.JetUneven = uneven;
            global::VolumetricExplosions.Settings.JetWavers = wavers;
        }

        /// <summary>Asked for once per rebuild.</summary>
        public static void Hook(Action asked) { global::VolumetricExplosions.Sources.Asked += asked; }
        public static void Unhook(Action asked) { global::VolumetricExplosions.Sources.Asked -= asked; }

        /// <summary>Whether the mod is ready to take sources.</summary>
        public static bool Ready()
        {
            return global::VolumetricExplosions.Sources.Ready;
        }

        /// <summary>Whether the installed volumetric mod can take fuels. Asked once and remembered; a level that
        /// cannot be read is taken as none.</summary>
        public static bool KnowsFuels
        {
            get
            {
                if (fuels == 0)
                    try { fuels = Level() >= 2 ? 1 : -1; } catch (Exception) { fuels = -1; }
                return fuels > 0;
            }
        }

        /// <summary>
        /// Kept in its own method so that a missing or older volumetric mod fails inside this call,
        /// where each getter's catch can take it, rather than when the getter itself is compiled.
        /// </summary>
        private static int Level()
        {
            return global::VolumetricExplosions.Sources.Level;
        }

        /// <summary>Whether the mod can take jets. A mod that cannot be read is asked again after five seconds.</summary>
        public static bool KnowsJets
        {
            get
            {
                // Only the jets answer is asked again: a -1 read at 10 s is retried on the first
                // call after 15 s. The fuels and plasma answers stay as first read.
                if (jets == 0 || (jets < 0 && Time.realtimeSinceStartup > jetsAsked))
                {
                    jetsAsked = Time.realtimeSinceStartup + 5f;
                    // The required levels are 2 for fuels, 3 for plasma and 5 for jets.
                    try { jets = Level() >= 5 ? 1 : -1; } catch (Exception) { jets = -1; }
                }
                return jets > 0;
            }
        }

        /// <summary>Whether the mod can take plasma columns.</summary>
        public static bool KnowsPlasma
        {
            get
            {
                if (plasma == 0)
                    try { plasma = Level() >= 3 ? 1 : -1; } catch (Exception) { plasma = -1; }
                return plasma > 0;
            }
        }

        /// <summary>Offers an engine's plasma column: the rim as the mouth, the throat, the length, how hard it is
        /// burning, and how strong.</summary>
        public static bool Plasma(int id, Vector3 face, Vector3 along, Vector3d going, float radius,
            float neck, float length, float running, float fire, float strength, Transform ship)
        {
            global::VolumetricExplosions.Exhaust e = new global::VolumetricExplosions.Exhaust {
                id = id, rim = face, along = along, going = going, nozzle = radius, flame = length,
                running = running, reach = neck, warm = Mathf.Clamp01(strength), tint = 8,
                fire = fire, rides = ship, kind = 6,
            };
            return global::VolumetricExplosions.Sources.Burning(ref e);
        }

        /// <summary>Offers an engine's flame: the rim as the mouth, the direction, the nozzle, the length, how hard it
        /// is burning, its tint and which ship.</summary>
        public static bool Flame(int id, Vector3 rim, Vector3 along, Vector3d going, float nozzle,
            float length, float running, int tint, float fire, Transform ship)
        {
            global::VolumetricExplosions.Exhaust e = new global::VolumetricExplosions.Exhaust {
                id = id, rim = rim, along = along, going = going, nozzle = nozzle, flame = length,
                running = running, tint = tint, fire = fire, rides = ship,
            };
            return global::VolumetricExplosions.Sources.Burning(ref e);
        }
    }
}
