// Stand-in for Unity: only what the recorder and the host's part use; the host sets the statics.
using System;
using System.Reflection;

namespace UnityEngine {
 public class MonoBehaviour {
  // The engine calls Start, Update and OnDestroy by name, private or not.
  public void SendMessage(string metodo) {
   GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    ?.Invoke(this, null);
  }
 }

 public static class Time {
  public static float realtimeSinceStartup;
 }

 public static class Debug {
  public static void Log(object m) { Console.WriteLine(m); }
  public static void LogWarning(object m) { Console.Error.WriteLine(m); }
  public static void LogError(object m) { Console.Error.WriteLine(m); }
 }

 public class Transform {
  public Quaternion rotation;
 }

 public struct Vector3 {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
 }

 public struct Quaternion {
  public float x, y, z, w;
  public static Quaternion Inverse(Quaternion q) {
   q.x = -q.x; q.y = -q.y; q.z = -q.z;
   return q;
  }
  // v + w t + u x t, with u the vector part and t = 2 u x v
  public static Vector3 operator *(Quaternion q, Vector3 v) {
   float tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
   return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz,
    v.z + q.w * tz + q.x * ty - q.y * tx);
  }
 }
}
