/*
 * Each test builds a craft with the helpers of Play, lights engines or RCS, advances the clock
 * with Game.Run, then checks what was handed to the renderer (Taken, At) beside what happened to
 * the game's own renderers, lamps, materials and panel text. Timing decides the case. A test that
 * waits 3.1 s before lighting sees an engine start up, while one lit at once sees it already
 * running. One test instead runs the example program as a separate process and reads its console
 * output.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Example;
using Keystone;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of shared/jobs.md, each through the plug-in as the game starts it.</summary>
    public class JobTests : Play
    {
        [Fact]
        public void SettingsPageIsRegisteredInOrderAndKeptByTheNextSetup()
        {
            Assert.Same(Page, Kit.Find("Engine Flames"));
            // The keys are checked in the order they are registered. Adding, removing or moving a
            // setting changes this list and the advanced subset below.
            Assert.Equal(new[] { "on", "glow", "long", "wide", "least", "uneven", "wavers", "hide", "vacuum", "moments",
                                 "takes", "igniter", "bells", "bellheat", "rcs", "light", "lightby" },
                         Page.Settings.Select(s => s.Key));
            Assert.Equal(new[] { "least", "uneven", "wavers", "takes", "igniter", "bellheat", "lightby" },
                         Page.Settings.Where(s => s.Advanced).Select(s => s.Key));
            Game.Run(.1f);
            // No engine is built here, so the drawn window must end with the no-engine line. It
            // shows the waver setting at its starting 0.050.
            string window = Said(Page.Draw);
            Assert.Contains("(advanced) How far the jet wavers: 0.050", window);
            Assert.EndsWith("No rocket engine here.", window);
        }

        [Fact]
        public void EachRunningNozzleIsOfferedWithItsFuelsTintAndSize()
        {
            string[][] fuels = { new[] { "LiquidFuel", "Oxidizer" }, new[] { "SolidFuel" }, new[] { "MonoPropellant" },
                                 new[] { "LqdHydrogen", "Oxidizer" }, new[] { "LqdMethane", "Oxidizer" },
                                 new[] { "Aerozine50", "NTO" }, new[] { "LiquidFuel" } };
            // Engine i stands at x = 10·i. That is far beyond the 1.2 gap at which RuleTests sees
            // nozzles joined, so each engine stays its own flame.
            ModuleEngines[] engines = fuels.Select((f, i) => Rocket(i * 10f, 200f, f)).ToArray();
            Game.Run(.1f);
            Assert.Equal("No engine is running.", Panel());
            Light(engines[0]);
            Game.Run(.1f);
            Assert.Equal("1 flame is burning.", Panel());
            Light(engines);
            Game.Run(.1f);
            Assert.Equal("7 flames are burning.", Panel());
            // Each fuel set gets one tint, in the engines' order along x. Hydrogen is expected to
            // take 4, so no set here yields 3.
            Assert.Equal(new[] { 0, 1, 2, 4, 5, 6, 7 }, Taken.Select(e => e.tint));
            // At(0), At(10) and At(30) are the kerosene, solid and hydrogen engines, found by
            // where they were built. The solid width and the hydrogen length are 1.1 times the
            // base: for example 0.25 × 1.1 = 0.275.
            Exhaust kerosene = At(0f), solid = At(10f), hydrogen = At(30f);
            Assert.Equal(.25f, kerosene.nozzle, 3);
            Assert.Equal(.25f * 1.1f, solid.nozzle, 3);
            Assert.Equal(Engines.Flame(Fuel.Kerosene, .25f), kerosene.flame, 3);
            Assert.Equal(Engines.Flame(Fuel.Hydrogen, .25f) * 1.1f, hydrogen.flame, 3);
            // The engine is lit as soon as the flight loads, so no build-up is played and fire and
            // running are already 1.
            Assert.Equal(1f, kerosene.fire, 3);
            Assert.Equal(1f, kerosene.running, 3);
        }

        [Fact]
        public void WithoutTheRendererNoFlameIsOfferedAndThePanelSaysWhy()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "example.dll --without-ve")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
            };
            using Process example = Process.Start(start);
            // The output is read to the end before WaitForExit, so a full output pipe cannot stall
            // the child while the test waits for it.
            string said = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            const string why = "The flames are made in the air of the Volumetric Explosions mod, which is not installed: the game's own flames are left.";
            Assert.Equal(0, example.ExitCode);
            // The reason is expected twice: once in the log under the page's tag, and once as the
            // panel text.
            Assert.Contains("[Engine Flames] " + why, said);
            Assert.Contains("panel: " + why, said);
            Assert.Contains("-- engines up", said);
            Assert.DoesNotContain("  lamp ", said);
            // Any hidden count beginning with 1 to 9 breaks this, so every printed count must be
            // 0: "hidden 0" passes and "hidden 4" fails.
            Assert.DoesNotMatch("game's flames hidden [1-9]", said);
        }

        [Fact]
        public void TheGamesOwnFlameIsHiddenWhileDrawnButNotItsSmoke()
        {
            ModuleEngines e = Kerosene(0f);
            // A renderer with the additive plume shader under the engine counts as a game flame to
            // hide. The particle renderer named smoke must stay visible.
            MeshRenderer waterfall = new GameObject("plume").AddComponent<MeshRenderer>();
            waterfall.transform.parent = e.transform;
            waterfall.sharedMaterial = new Material(Shader.Find("Waterfall/Additive"));
            Renderer flame = F.Flames[0], smoke = e.GetComponentsInChildren<ParticleSystemRenderer>(true).Single(r => r.name == "smoke");
            Set("moments", false);
            Light(e);
            Game.Run(.1f);
            Assert.True(flame.forceRenderingOff && waterfall.forceRenderingOff);
            Assert.False(smoke.forceRenderingOff);
            // Turning off either the hiding switch or the whole plug-in must show both flames
            // within 0.04 s. Turning it back on hides the flame again.
            foreach (string key in new[] { "hide", "on" })
            {
                Set(key, false);
                Game.Run(.04f);
                Assert.False(flame.forceRenderingOff || waterfall.forceRenderingOff);
                Set(key, true);
                Game.Run(.04f);
                Assert.True(flame.forceRenderingOff);
            }
            // After the cut, the game's flame must still be hidden at 0.2 s and shown again by 0.4
            // s.
            Flight.Throttle(e, 0f);
            Game.Run(.2f);
            Assert.True(flame.forceRenderingOff);
            Game.Run(.2f);
            Assert.False(flame.forceRenderingOff);
        }

        [Fact]
        public void AKeroseneEngineStartsWithItsIgniterBuildsUpAndFadesWhenCut()
        {
            ModuleEngines e = Kerosene(0f);
            Game.Run(3.1f);
            Light(e);
            Game.Run(Game.Frame);
            // On the first frame the igniter tint 10 shows at a quarter running. By 0.5 s the tint
            // is 0 with running between 0.5 and 0.99, and by 1 s it is fully running.
            Assert.Equal(10, At(0f).tint);
            Assert.Equal(.25f, At(0f).running, 3);
            Game.Run(.5f);
            Assert.Equal(0, At(0f).tint);
            Assert.InRange(At(0f).running, .5f, .99f);
            Game.Run(.5f);
            Assert.Equal(1f, At(0f).running, 3);
            Flight.Throttle(e, 0f);
            Game.Run(Game.Frame * 9);
            // The fade must follow (1 − t/0.35)³, with t = eight frames after nine have run, so it
            // is counted from the frame after the cut. It reaches 0 at t = 0.35 s, and a further
            // 0.3 s leaves nothing taken.
            float sinceCut = Game.Frame * 8, left = 1f - sinceCut / .35f;
            Assert.Equal(left * left * left, At(0f).running, .005f);
            Game.Run(.3f);
            Assert.Empty(Taken);
        }

        [Fact]
        public void AClusterKeepsEachWidthAndTakesItsLengthFromTheSummedArea()
        {
            Vector3[] four = { new Vector3(.6f, 0f, .6f), new Vector3(-.6f, 0f, .6f), new Vector3(.6f, 0f, -.6f), new Vector3(-.6f, 0f, -.6f) };
            Light(F.Engine("cluster", 3f, 800f, .25f, 310f, 285f, four, "LiquidFuel", "Oxidizer"));
            Game.Run(.2f);
            Assert.Equal(4, Taken.Count);
            Assert.All(Taken, e => Assert.Equal(.25f, e.nozzle, 3));
            Assert.All(Taken, e => Assert.Equal(Engines.Flame(Fuel.Kerosene, .5f), e.flame, 3));
        }

        [Fact]
        public void WithTheVacuumSwitchOffNoFlameBurnsWhereThereIsNoAir()
        {
            Light(Kerosene(0f));
            // With the vacuum switch off, a density of 0.001 counts as no air and 0.5 counts as
            // air. A planet without atmosphere gives no flame even while the density stays 0.5.
            Set("vacuum", false);
            F.Vessel.atmDensity = .001;
            Game.Run(.1f);
            Assert.Empty(Taken);
            Assert.False(F.Flames[0].forceRenderingOff);
            F.Vessel.atmDensity = .5;
            Game.Run(.1f);
            Assert.Single(Taken);
            F.Planet.atmosphere = false;
            Game.Run(.1f);
            Assert.Empty(Taken);
        }

        [Fact]
        public void TheJetsSwayIsWrittenWhenChangedAndSetBackAfter()
        {
            Light(Kerosene(0f));
            Game.Run(.1f);
            // This value is written from outside the page. The plug-in must leave 7 alone and
            // write the sway only when its own settings change.
            Settings.JetUneven = 7f;
            Game.Run(.1f);
            Assert.Equal(7f, Settings.JetUneven);
            Set("uneven", 2f);
            Set("wavers", .1f);
            Game.Run(.1f);
            Assert.Equal((2f, .1f), (Settings.JetUneven, Settings.JetWavers));
            Set("uneven", 1f);
            Set("wavers", .05f);
            Game.Run(.1f);
            Assert.Equal((1f, .05f), (Settings.JetUneven, Settings.JetWavers));
        }

        [Fact]
        public void AnAfterburningEngineGetsTheAfterburnerFlame()
        {
            ModuleEngines Air(float x, string part, EngineType type, string id, params string[] fuels)
            {
                ModuleEngines e = F.Engine(part, 3f, 200f, .25f, 310f, 285f, new[] { new Vector3(x, 0f, 0f) }, fuels);
                e.engineType = type;
                e.engineID = id;
                return e;
            }
            // The afterburner flame is expected for the wet turbine, the dry turbofan and the
            // ramjet at x 0, 10 and 20. The dry jet at 30 and the ion engine at 40 get no flame at
            // all.
            Light(Air(0f, "jet", EngineType.Turbine, "Wet", "IntakeAir", "LiquidFuel"),
                  Air(10f, "turboFanEngine", EngineType.Turbine, "Dry", "IntakeAir", "LiquidFuel"),
                  Air(20f, "ram", EngineType.Generic, "Ramjet", "IntakeAtm", "LiquidFuel"),
                  Air(30f, "jet", EngineType.Turbine, "Dry", "IntakeAir", "LiquidFuel"),
                  Air(40f, "ion", EngineType.Generic, "Wet", "XenonGas"));
            Game.Run(.2f);
            Assert.Equal(new[] { 0f, 10f, 20f }, Taken.Select(e => (float)Math.Round(e.rim.x)));
            Assert.All(Taken, e => Assert.Equal(9, e.tint));
            // The afterburner length is 14 nozzle widths: 14 × 0.25 = 3.5.
            Assert.Equal(14f * .25f, At(0f).flame, 3);
        }

        [Fact]
        public void AVacuumBellGlowsThroughABurnAndCoolsAfter()
        {
            ModuleEngines vacuum = Vacuum();
            ModuleEngines sea = Kerosene(10f);
            Color was = Emissive(vacuum);
            Light(vacuum, sea);
            Game.Run(5f);
            Color hot = Emissive(vacuum);
            // Hot means a red more than 0.1 above the start, with red above green above blue. The
            // sea-level engine's bell must not change.
            Assert.True(hot.r > was.r + .1f && hot.r > hot.g && hot.g > hot.b);
            Assert.Equal(was, Emissive(sea));
            Flight.Throttle(vacuum, 0f);
            Game.Run(2f);
            Assert.InRange(Emissive(vacuum).r, was.r + .01f, hot.r - .02f);
            Material bell = Flight.Bell(vacuum);
            // The material was taken in flight, so after leaving its emissive can be checked
            // against the first colour read.
            Game.LeaveFlight();
            Assert.Equal(was, Emissive(bell));
        }

        [Fact]
        public void TheTwoStrongestFlamesLightTheCraftAndTheGroundMoreInTheDark()
        {
            // The engines have 1000, 500 and 100. Only the first two get lamps: keys 0 to 3, with
            // key 0 at x 0, key 2 at x 20 and key 1 at height 2.
            Light(Kerosene(0f, 1000f), Kerosene(20f, 500f), Kerosene(40f, 100f));
            Game.Run(.1f);
            var lamps = Lamps();
            Assert.Equal(new[] { 0, 1, 2, 3 }, lamps.Keys.OrderBy(k => k));
            Assert.Equal(0f, lamps[0].transform.position.x, .01f);
            Assert.Equal(20f, lamps[2].transform.position.x, .01f);
            Assert.Equal(2f, lamps[1].transform.position.y, 3);
            float day = lamps[0].intensity;
            // The sun far off on −y leaves the craft in the dark, where the strongest lamp must be
            // two to three times as bright.
            Planetarium.fetch.Sun.position = new Vector3d(1e10, -1e10, 0);
            Game.Run(.1f);
            Assert.InRange(Lamps()[0].intensity, day * 2f, day * 3f);
            Set("light", false);
            Game.Run(.1f);
            Assert.Empty(Lamps());
        }

        [Fact]
        public void FiringRcsIsDrawnAsTwoQuadsAThrusterInPlaceOfTheGamesJets()
        {
            ModuleRCS rcs = F.Rcs("rcs", 10f);
            Flight.Fire(rcs, true);
            Game.Run(.1f);
            // Each lit thruster has two quads, so eight quads with some red mean four thrusters
            // drawn while the game's jets are hidden.
            Assert.Equal(8, Flight.Puffs().Count(q => q.r > 0));
            Assert.All(F.Jets, r => Assert.True(r.forceRenderingOff));
            Flight.Fire(rcs, false);
            Game.Run(.3f);
            Assert.Empty(Flight.Puffs());
            Set("rcs", false);
            Game.Run(.1f);
            Assert.All(F.Jets, r => Assert.False(r.forceRenderingOff));
        }

        [Fact]
        public void LeavingTheFlightGivesEverythingBackAndUnhooksTheRenderer()
        {
            ModuleEngines vacuum = Vacuum();
            Color was = Emissive(vacuum);
            Light(vacuum);
            Game.Run(4f);
            Assert.NotEmpty(Lamps());
            Material bell = Flight.Bell(vacuum);
            Assert.NotEqual(was, Emissive(bell));
            // Leaving must drop the lamps, restore the bell and the game's flames, and clear the
            // panel. A fresh Flight entered afterwards must again have its solid motor taken.
            Game.LeaveFlight();
            Assert.Empty(Lamps());
            Assert.Equal(was, Emissive(bell));
            Assert.False(F.Flames[0].forceRenderingOff);
            Assert.Null(Page.Panel);
            Game.EnterFlight();
            Flight again = new Flight();
            Light(again.Engine("engine", 3f, 200f, .25f, 310f, 285f, new[] { Vector3.zero }, "SolidFuel"));
            Game.Run(.1f);
            Assert.Single(Taken);
        }
    }
}
