// Stand-in for the game (KSP): only what the recorder and the host's part use; the host sets the
// fields and statics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Bare fields and statics that the host sets by hand. Events call their handlers over a copy of
/// their list, and ConfigNode prints key = value lines inside braces.
/// </summary>
public class KSPAddon : Attribute {
 public enum Startup { Flight }
 public Startup startup;
 public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

public class EventData<T> {
 readonly List<Action<T>> manejadores = new List<Action<T>>();
 public void Add(Action<T> h) { manejadores.Add(h); }
 public void Remove(Action<T> h) { manejadores.Remove(h); }
 public void Fire(T dato) { foreach (var h in manejadores.ToArray()) h(dato); }
}

public static class GameEvents { public static EventData<int> onStageActivate = new EventData<int>(); }
public static class FlightGlobals { public static Vessel ActiveVessel; }
public static class TimeWarp { public static float CurrentRate = 1f; }
public static class KSPUtil { public static string ApplicationRootPath; }
public static class HighLogic { public static string SaveFolder; }

public static class Planetarium {
 public static double ut;
 public static double GetUniversalTime() { return ut; }
}

public static class VersioningBase {
 public static string GetVersionString() { return typeof(VersioningBase).Assembly.GetName().Version.ToString(); }
}

public struct Vector3d {
 public double x, y, z;
 public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

public class CelestialBody { public string bodyName; public Transform bodyTransform = new Transform(); }

public class Part { public string partName; public float mass; }

public class FlightCtrlState { public float mainThrottle; }
public enum VesselType { Ship }

public class Vessel {
 public enum State { ACTIVE, DEAD }
 public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING }
 public State state;
 public Situations situation;
 public bool packed;
 public List<Part> parts = new List<Part>();
 public string vesselName;
 public Guid id = Guid.NewGuid();
 public VesselType vesselType;
 public CelestialBody mainBody;
 public Quaternion srfRelRotation;
 public Vector3d obt_velocity, srf_velocity;
 public double latitude, longitude, altitude, verticalSpeed, geeForce;
 public FlightCtrlState ctrlState = new FlightCtrlState();
 public int currentStage;
 public double GetTotalMass() { return parts.Sum(p => (double)p.mass); }
 public ProtoVessel BackupVessel() { return new ProtoVessel(this); }
}

public class ProtoVessel {
 readonly Vessel v;
 public ProtoVessel(Vessel v) { this.v = v; }
 /// <summary>
 /// This stub writes only the id, name, situation and one value per part. The game's ProtoVessel
 /// saves many more values, with parts as child nodes.
 /// </summary>
 public void Save(ConfigNode n) {
  n.AddValue("pid", v.id.ToString("N"));
  n.AddValue("name", v.vesselName);
  n.AddValue("sit", v.situation);
  foreach (Part p in v.parts) n.AddValue("part", p.partName);
 }
}

public class ConfigNode {
 readonly string name;
 readonly List<string> valores = new List<string>();
 public ConfigNode(string name) { this.name = name; }
 public void AddValue(string k, object v) { valores.Add("\t" + k + " = " + v); }
 public override string ToString() { return name + "\n{\n" + string.Join("\n", valores) + "\n}"; }
}
