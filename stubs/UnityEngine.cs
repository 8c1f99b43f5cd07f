/*
 * Stand-in for the Unity engine (not rebuilt): the GameObject and component model, vector maths,
 * Time, Input, Screen, Cursor and a box-only Physics. The host sets Time.time, Input.Pressed and
 * Input.mouseScrollDelta for each frame, and adds terrain boxes to Physics.Boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Imitates the Unity types that the plug-in and host touch: each GameObject keeps its components
/// in a list, finds their methods by name through reflection, and Physics tests only the host's
/// boxes.
/// </summary>
public class Component
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component
{
}

public class Transform
{
    public Vector3 position;
}

public class GameObject
{
    private readonly List<Component> _components = new List<Component>();
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
    }

    public string name;

    public Transform transform { get; } = new Transform();

    public bool activeInHierarchy => _active;

    /// <summary>
    /// This only sets the flag. Unlike Unity, no OnEnable or OnDisable runs, and activeInHierarchy
    /// ignores parents because this stub has no hierarchy.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    /// <summary>As in Unity, the new component's Awake runs before AddComponent returns.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        _components.Add(component);
        Call(component, "Awake", null);
        return component;
    }

    public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

    /// <summary>Calls the named method, public or private, on every component that has one.</summary>
    public void SendMessage(string methodName) => SendMessage(methodName, null);

    internal void SendMessage(string methodName, object[] args)
    {
        foreach (Component component in _components.ToArray())
        {
            Call(component, methodName, args);
        }
    }

    private static void Call(Component component, string methodName, object[] args)
    {
        MethodInfo method = component.GetType().GetMethod(methodName,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        try
        {
            method?.Invoke(component, args);
        }
        catch (TargetInvocationException ex)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new Vector2(0f, 0f);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float half = angle * MathF.PI / 360f;
        Vector3 a = axis.normalized * MathF.Sin(half);
        return new Quaternion { x = a.x, y = a.y, z = a.z, w = MathF.Cos(half) };
    }

    /// <summary>Rotates v by q: v + 2w(q×v) + 2 q×(q×v), with q the vector part.</summary>
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Vector3 u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Cross(u, v) * 2f;
        return v + t * q.w + Cross(u, t);
    }

    private static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Abs(float f) => Math.Abs(f);
    /// <summary>
    /// Math.Clamp throws ArgumentException when min exceeds max, whereas Unity's Mathf.Clamp
    /// returns a value without throwing.
    /// </summary>
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new Color(1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f);
    public static Color yellow => new Color(1f, 0.92f, 0.016f);
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

/// <summary>
/// Only a few keys, numbered from zero in this order, so their int values differ from Unity's
/// KeyCode, where for example Escape is 27.
/// </summary>
public enum KeyCode
{
    None,
    Escape, Home, UpArrow, DownArrow, PageUp, PageDown,
    Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Q, W, E, R, T, Y, U, I, O, P,
}

public struct LayerMask
{
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
}

public enum CursorLockMode { None, Locked }

public enum FontStyle { Normal, Bold }

public enum QueryTriggerInteraction { Ignore }

public static class Time
{
    public static float time;
}

public static class Input
{
    /// <summary>The keys pressed in this frame, set by the host.</summary>
    public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

    public static Vector2 mouseScrollDelta;

    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the current screen or window size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public static class Cursor
{
    public static CursorLockMode lockState;
    public static bool visible = true;
}

/// <summary>Terrain is a list of axis-aligned boxes (min and max corners); masks are accepted and not used.</summary>
public static class Physics
{
    public static readonly List<(Vector3 Min, Vector3 Max)> Boxes = new List<(Vector3 Min, Vector3 Max)>();

    public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        foreach ((Vector3 min, Vector3 max) in Boxes)
        {
            Vector3 nearest = new Vector3(Math.Clamp(position.x, min.x, max.x),
                Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
            if ((nearest - position).sqrMagnitude <= radius * radius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>As in Unity, a box that holds the origin is not hit.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        float[] o = { origin.x, origin.y, origin.z };
        float[] d = { direction.x, direction.y, direction.z };
        foreach ((Vector3 min, Vector3 max) in Boxes)
        {
            float[] lo = { min.x, min.y, min.z };
            float[] hi = { max.x, max.y, max.z };
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            for (int i = 0; i < 3 && near <= far; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        far = float.NegativeInfinity;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i];
                float t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near <= far && near >= 0f && near <= maxDistance)
            {
                return true;
            }
        }
        return false;
    }
}
