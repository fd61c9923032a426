/*
 * Works as the game would and prints what the plug-in does: it loads the mod assemblies from the
 * program's own folder, starts the game, draws the settings page, then enters a flight and scripts
 * 465 frames. The engines idle until frame 165, go to full throttle with a 25-frame RCS burst, and
 * are cut at frame 415, which leaves 50 frames for the fades. Every 25th frame Print reports the
 * panel, lamps, bell glow and hidden renderers. The renderer's exhausts are read only through
 * Exhausts. A bell material taken while still in flight lets the closing line show what was handed
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Keystone;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Does the game's part: loads the plug-in with the settings library and the volume renderer (left out
    /// with --without-ve), starts it, draws its page, and flies a craft off the pad, printing every half second
    /// what the plug-in makes of it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Only the exact argument --without-ve counts, wherever it stands in args; nothing
            // else on the command line is read.
            bool withVe = Array.IndexOf(args, "--without-ve") < 0;
            List<string> mods = new List<string> { "Keystone.dll", "Flames.dll" };
            if (withVe) mods.Add("VolumetricExplosions.dll");
            // Each name is joined to AppContext.BaseDirectory, so the assemblies are looked for
            // beside the running program whatever the working directory is.
            Game.Start(mods.ConvertAll(m => Path.Combine(AppContext.BaseDirectory, m)).ToArray());
            Mod page = Kit.Find("Engine Flames");
            page.Draw();

            Game.EnterFlight();
            Flight flight = new Flight();
            // Four nozzles on a 1.2 square. JobTests expects such a cluster to keep each 0.25
            // width and to take its length from the summed area: 4 × 0.25² = 0.25, which is a
            // width of 0.5.
            Vector3[] four = { new Vector3(0.6f, 0f, 0.6f), new Vector3(-0.6f, 0f, 0.6f), new Vector3(0.6f, 0f, -0.6f), new Vector3(-0.6f, 0f, -0.6f) };
            Vector3[] one = { Vector3.zero };
            // Print and the closing bell read both take engines[3], so the vacuum engine must keep
            // that place.
            ModuleEngines[] engines =
            {
                flight.Engine("cluster", 3f, 800f, 0.25f, 310f, 285f, four, "LiquidFuel", "Oxidizer"),
                flight.Engine("booster", 3f, 500f, 0.35f, 210f, 180f, new[] { new Vector3(4f, 0f, 0f) }, "SolidFuel"),
                flight.Engine("booster", 3f, 500f, 0.35f, 210f, 180f, new[] { new Vector3(-4f, 0f, 0f) }, "SolidFuel"),
                flight.Engine("vacuum engine", 12f, 60f, 0.3f, 345f, 80f, one, "LqdHydrogen", "Oxidizer"),
            };
            ModuleRCS rcs = flight.Rcs("rcs block", 10f);

            // On the pad for over three seconds, so the engines start as they would, not as already running.
            for (int frame = 1; frame <= 465; frame++)
            {
                if (frame == 165)
                {
                    Console.WriteLine("-- engines up, RCS firing");
                    foreach (ModuleEngines e in engines) Flight.Throttle(e, 1f);
                    Flight.Fire(rcs, true);
                }
                if (frame == 190) Flight.Fire(rcs, false);
                // The cut comes 50 frames before the end, so the last two prints show the fade.
                if (frame == 415)
                {
                    Console.WriteLine("-- engines cut");
                    foreach (ModuleEngines e in engines) Flight.Throttle(e, 0f);
                }
                // One frame is run per pass, so the frame numbers count Game.Frame steps. The
                // print comes after the frame has run.
                Game.Run(Game.Frame);
                if (frame % 25 == 0) Print(page, flight, engines[3], withVe);
            }

            Console.WriteLine("-- leaving the flight");
            // The material is taken while still in flight, so after leaving it can still show
            // whether its emissive colour was set back.
            Material bell = Flight.Bell(engines[3]);
            Game.LeaveFlight();
            // Panel is called in Print and compared with null here; the tests expect leaving the
            // flight to clear it.
            Console.WriteLine("given back: game's flames hidden " + Flight.Hidden(flight.Flames) + ", RCS jets hidden " +
                              Flight.Hidden(flight.Jets) + ", bell emissive " +
                              bell.GetColor("_EmissiveColor") + ", " + Flight.Lamps().Count + " lamps, panel " +
                              (page.Panel == null ? "cleared" : "still set"));
        }

        private static void Print(Mod page, Flight flight, ModuleEngines vacuum, bool withVe)
        {
            Console.Write("t " + Time.timeSinceLevelLoad.ToString("F1") + " s, panel: ");
            // page.Panel writes the rest of the line. The without-ve test looks for the renderer's
            // absence message straight after "panel: ".
            page.Panel();
            // Without the renderer its assembly is absent, so Exhausts must not run. NoInlining
            // keeps Exhausts' reference to that assembly out of Print's own compiled body.
            if (withVe) Exhausts();
            foreach (Light l in Flight.Lamps())
                Console.WriteLine("  lamp " + l.name + " at " + l.transform.position + ", " + l.intensity.ToString("F2"));
            Console.WriteLine("  bell emissive " + Flight.Bell(vacuum).GetColor("_EmissiveColor") + ", RCS quads " + Flight.Puffs().Count +
                              ", game's flames hidden " + Flight.Hidden(flight.Flames) + ", RCS jets hidden " + Flight.Hidden(flight.Jets));
        }

        // Kept apart, so that the renderer's assembly is only touched when it is loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Exhausts()
        {
            // The tests read nozzle as the width, flame as the length, running as the start-up or
            // fade level and fire as the brightness.
            foreach (VolumetricExplosions.Exhaust e in VolumetricExplosions.Sources.Taken)
                Console.WriteLine("  exhaust tint " + e.tint + ", width " + e.nozzle.ToString("F2") + ", length " +
                                  e.flame.ToString("F2") + ", running " + e.running.ToString("F2") + ", brightness " + e.fire.ToString("F2"));
        }
    }
}
