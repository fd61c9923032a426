/*
 * Pins the numbers and branches the jobs rest on: when no flame is offered, how width, length and
 * brightness follow the settings and the throttle, how fuels start, flicker and fade, which
 * nozzles are joined, where lamps go, and how bells and RCS puffs respond. Each test lights
 * engines, advances Game.Run and reads the handed-over exhausts by position with At.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Keystone;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

namespace Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : Play
    {
        [Fact]
        public void WhereTheRendererIsNotReadyNoFlameIsOfferedAndThePanelSaysSo()
        {
            Light(Kerosene(0f));
            // While F.Eye is disabled nothing is taken and the game's flames stay. Enabling it
            // brings the flame back on the next run.
            F.Eye.enabled = false;
            Game.Run(.1f);
            Assert.Equal("Volumetric Explosions cannot draw a volume here: the game's own flames are left.", Panel());
            Assert.Empty(Taken);
            Assert.False(F.Flames[0].forceRenderingOff);
            F.Eye.enabled = true;
            Game.Run(.1f);
            Assert.Single(Taken);
        }

        [Fact]
        public void WithNoBellOnTheModelTheWidthIsGuessedFromThrustAndTheFlameStartsAtTheNozzle()
        {
            // A nozzle width of 0 falls back to Engines.Guess. The rim must sit at the 3 given as
            // the engine's first number.
            ModuleEngines e = F.Engine("engine", 3f, 400f, 0f, 310f, 285f, new[] { Vector3.zero }, "LiquidFuel", "Oxidizer");
            Light(e);
            Game.Run(.1f);
            Assert.Equal(Engines.Guess(e, 1f), At(0f).nozzle, 4);
            Assert.Equal(3f, At(0f).rim.y, 4);
        }

        [Fact]
        public void ThePageScalesTheFlameAndALowThrottleKeepsAFloorOfLength()
        {
            ModuleEngines e = Kerosene(0f);
            Light(e);
            Set("wide", 2f);
            Set("long", 2f);
            Set("glow", 2f);
            Game.Run(.1f);
            float full = 2f * Engines.Flame(Fuel.Kerosene, .25f);
            // wide 2 turns the 0.25 width into 0.5, long 2 doubles the length and glow 2 doubles
            // the brightness.
            Assert.Equal((.5f, full, 2f), (At(0f).nozzle, At(0f).flame, At(0f).fire));
            Flight.Throttle(e, .25f);
            Game.Run(.1f);
            // At a quarter throttle the length keeps 65% of full. The brightness is 2 × (0.3 + 0.7
            // × 0.25) = 0.95.
            Assert.Equal(full * .65f, At(0f).flame, .001f);
            Assert.Equal(2f * (.3f + .7f * .25f), At(0f).fire, .001f);
            Set("least", 1f);
            Game.Run(.1f);
            Assert.Equal(full, At(0f).flame, .001f);
        }

        [Fact]
        public void ASolidMotorFlashesABuildUpHasNoIgniterButKeroseneAndAStarvedFlameFlickers()
        {
            ModuleEngines solid = Rocket(0f, 200f, "SolidFuel"), hydrogen = Rocket(10f, 200f, "LqdHydrogen", "Oxidizer");
            ModuleEngines starved = Kerosene(20f);
            // With only half the propellant demand met, the flame is expected to flicker.
            starved.propellantReqMet = 50f;
            Game.Run(3.1f);
            Light(solid, hydrogen, starved);
            Game.Run(Game.Frame);
            // On its first frame the solid motor flashes to 1.9. Hydrogen starts at tint 4 and a
            // quarter running, with no igniter tint.
            Assert.Equal(1.9f, At(0f).fire, .001f);
            Assert.Equal((4, .25f), (At(10f).tint, At(10f).running));
            Game.Run(1f);
            List<float> flicker = new List<float>();
            for (int i = 0; i < 50; i++) { Game.Run(Game.Frame); flicker.Add(At(20f).running); }
            // Over 50 frames the starved flame must stay within 0.15 to 1 and swing by more than
            // 0.1.
            Assert.All(flicker, r => Assert.InRange(r, .15f, 1f));
            Assert.True(flicker.Max() - flicker.Min() > .1f);
            Assert.Equal(1f, At(10f).running, .001f);
            Light();
            foreach (ModuleEngines e in new[] { solid, hydrogen, starved }) Flight.Throttle(e, 0f);
            Game.Run(1f);
            // One second after the cut only the solid motor at x 0 is still fading; 0.6 s later it
            // is gone too.
            Assert.Equal(new[] { 0f }, Taken.Select(e => (float)Math.Round(e.rim.x)));
            Game.Run(.6f);
            Assert.Empty(Taken);
        }

        [Fact]
        public void AnEngineRunningAsTheFlightLoadsPlaysNoBuildUpButFadesWhenCut()
        {
            ModuleEngines e = Kerosene(0f);
            Light(e);
            Game.Run(Game.Frame);
            Assert.Equal((0, 1f), (At(0f).tint, At(0f).running));
            Flight.Throttle(e, 0f);
            Game.Run(Game.Frame * 5);
            Assert.InRange(At(0f).running, .3f, .9f);
        }

        [Fact]
        public void TheIgniterTakesAndMomentsSwitchesChangeHowAFlameStartsAndStops()
        {
            ModuleEngines e = Kerosene(0f);
            Set("igniter", false);
            // Turning igniter off skips the tint-10 start. takes 2 slows the build-up to 0.3–0.5
            // at half a second, against 0.5–0.99 in JobTests.
            Set("takes", 2f);
            Game.Run(3.1f);
            Light(e);
            Game.Run(Game.Frame);
            Assert.Equal(0, At(0f).tint);
            Game.Run(.5f);
            Assert.InRange(At(0f).running, .3f, .5f);
            // With moments off, running jumps to 1 at once and the flame drops on the frame after
            // the cut.
            Set("moments", false);
            Game.Run(Game.Frame);
            Assert.Equal(1f, At(0f).running);
            Flight.Throttle(e, 0f);
            Game.Run(Game.Frame);
            Assert.Empty(Taken);
        }

        [Fact]
        public void OnlyNozzlesOfOneKindCloseTogetherAndAimedAlikeAreJoined()
        {
            // Gaps of 1.2 join: 0 with 1.2, and 40, 41.2 and 42.4 in a chain. None of the others
            // join: 1.3 is too far, 61.2 burns another fuel, 80.9 is turned, and 100.4 is built at
            // 4.6 high.
            Light(Kerosene(0f), Kerosene(1.2f), Kerosene(20f), Kerosene(21.3f), Kerosene(40f), Kerosene(41.2f), Kerosene(42.4f),
                  Kerosene(60f), Rocket(61.2f, 200f, "LqdMethane", "Oxidizer"), Kerosene(80f), Kerosene(80.9f), Kerosene(100f),
                  F.Engine("engine", 4.6f, 200f, .25f, 310f, 285f, new[] { new Vector3(100.4f, 0f, 0f) }, "LiquidFuel", "Oxidizer"));
            Transform turned = F.Vessel.parts[10].GetComponentsInChildren<Transform>(true).First(t => t.name == "thrustTransform");
            // This is a unit vector, since 0.117 + 0.883 = 1. It points about 20° off straight
            // down, because √0.883 ≈ 0.94.
            turned.forward = new Vector3(Mathf.Sqrt(.117f), -Mathf.Sqrt(.883f), 0f);
            Game.Run(.2f);
            // A joined flame takes the length of one nozzle of area n × 0.0625. Two nozzles give a
            // width of about 0.354, three about 0.433.
            float Joined(int n) { return Engines.Flame(Fuel.Kerosene, Mathf.Sqrt(n * .0625f)); }
            foreach (float x in new[] { 0f, 1.2f }) Assert.Equal(Joined(2), At(x).flame, .001f);
            foreach (float x in new[] { 40f, 41.2f, 42.4f }) Assert.Equal(Joined(3), At(x).flame, .001f);
            foreach (float x in new[] { 20f, 21.3f, 60f, 80f, 100f, 100.4f })
                Assert.Equal(Engines.Flame(Fuel.Kerosene, .25f), At(x).flame, .001f);
            Exhaust aside = Taken.Single(e => e.rim.x > 80.5f && e.rim.x < 82f);
            Assert.Equal(Engines.Flame(Fuel.Kerosene, aside.nozzle), aside.flame, .001f);
            Assert.Equal(Engines.Flame(Fuel.Methane, .25f) * 1f, At(61.2f).flame, .001f);
        }

        [Fact]
        public void FlamesCloseTogetherShareALampAWeakOneGivesNoneAndAHighOneNoneOnTheGround()
        {
            ModuleEngines high = F.Engine("engine", 40f, 500f, .25f, 310f, 285f, new[] { new Vector3(40f, 0f, 0f) }, "LiquidFuel", "Oxidizer");
            Light(Kerosene(0f, 300f), Kerosene(2f, 300f), Kerosene(20f, .4f));
            Game.Run(.1f);
            Assert.Equal(new[] { 0, 1 }, Lamps().Keys.OrderBy(k => k));
            Light(high);
            Game.Run(.1f);
            Dictionary<int, UnityEngine.Light> lamps = Lamps();
            Assert.Equal(new[] { 0, 1, 2 }, lamps.Keys.OrderBy(k => k));
            // The shared lamp stands midway, at x 1. The flame 40 up gets only key 2, with no
            // ground lamp.
            Assert.Equal(1f, lamps[0].transform.position.x, .01f);
            Assert.Equal(40f, lamps[2].transform.position.x, .01f);
            Set("on", false);
            Game.Run(.1f);
            Assert.Empty(Lamps());
        }

        [Fact]
        public void ABellStaysDarkThroughAShortBurnHeatsFasterWithTheSliderAndCools()
        {
            ModuleEngines vacuum = Vacuum();
            Color was = Emissive(vacuum);
            Light(vacuum);
            Game.Run(1f);
            // A one-second burn leaves the bell as it was. With bellheat 4, one more second makes
            // it glow.
            Assert.Equal((was.r, was.g, was.b), (Emissive(vacuum).r, Emissive(vacuum).g, Emissive(vacuum).b));
            Set("bellheat", 4f);
            Game.Run(1f);
            float hot = Emissive(vacuum).r;
            Assert.True(hot > was.r + .1f);
            Flight.Throttle(vacuum, 0f);
            Game.Run(.5f);
            Assert.InRange(Emissive(vacuum).r, was.r, hot - .02f);
        }

        [Fact]
        public void AnRcsPulseFlashesAsItBeginsAndNothingIsLitInAPlanetsShadow()
        {
            ModuleRCS rcs = F.Rcs("rcs", 10f);
            Flight.Fire(rcs, true);
            Game.Run(Game.Frame);
            // These are Color32 bytes. The red of the first frame must beat the settled red by
            // more than 10.
            int flash = Flight.Puffs().Max(q => q.r);
            Game.Run(.3f);
            Assert.True(flash > Flight.Puffs().Max(q => q.r) + 10);
            // Out of the sun and with no air, all eight quads remain but every one of them is
            // black.
            F.Vessel.directSunlight = false;
            F.Vessel.atmDensity = 0;
            Game.Run(.1f);
            Assert.Equal(8, Flight.Puffs().Count);
            Assert.All(Flight.Puffs(), q => Assert.Equal(0, q.r + q.g + q.b));
        }
    }
}
