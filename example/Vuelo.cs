// The game's part for one flight: the pad, lift-off, a climb, one staging, a landing, 31 s on the ground.
using System;
using System.Linq;
using System.Reflection;
using KoogleRecorder;
using UnityEngine;

KSPUtil.ApplicationRootPath = args.FirstOrDefault() ?? ".";
HighLogic.SaveFolder = "default";
var nave = new Vessel { vesselName = "Kerbal X", situation = Vessel.Situations.PRELAUNCH, currentStage = 1,
 mainBody = new CelestialBody { bodyName = "Kerbin" } };
foreach (var p in new[] { "pod", "tank", "engine", "booster" }) nave.parts.Add(new Part { partName = p, mass = 1 });
FlightGlobals.ActiveVessel = nave;
// Loading the flight scene creates each Flight addon and calls its Start.
var addons = typeof(Grabador).Assembly.GetTypes()
 .Where(t => t.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.Flight)
 .Select(t => (MonoBehaviour)Activator.CreateInstance(t)).ToArray();
Llamar("Start");
Cuadros(10, 0);
nave.situation = Vessel.Situations.FLYING;
Cuadros(100, 20);
GameEvents.onStageActivate.Fire(nave.currentStage = 0);
nave.parts.RemoveAt(3);
Cuadros(200, -10);
nave.situation = Vessel.Situations.LANDED;
Cuadros(310, 0);
Llamar("OnDestroy");

void Cuadros(int n, double vs) {
 for (int i = 0; i < n; i++) {
  Time.realtimeSinceStartup += 0.1f;
  Planetarium.ut += 0.1;
  nave.altitude += (nave.verticalSpeed = vs) / 10;
  Llamar("Update");
 }
}

void Llamar(string m) { foreach (var a in addons) a.SendMessage(m); }
