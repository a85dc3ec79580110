using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>The objects of the game's first scene, made in code as the scene file would hold them.</summary>
public static class FirstScene
{
    /// <summary>The Singleton object with a child object per manager that is in the build, wired to its fields;
    /// <paramref name="scene"/> sets the values the scene file would hold before the managers wake.</summary>
    public static Singleton Build(Action<Singleton> scene = null)
    {
        var root = new GameObject("Singleton");
        root.SetActive(false);
        var singleton = root.AddComponent<Singleton>();
        foreach (var field in typeof(Singleton).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!typeof(Component).IsAssignableFrom(field.FieldType)) continue;
            var child = new GameObject(field.FieldType.Name);
            child.transform.SetParent(root.transform);
            field.SetValue(singleton, child.AddComponent(field.FieldType));
        }
        scene?.Invoke(singleton);
        root.SetActive(true);
        return singleton;
    }

    public static string Managers(Singleton singleton)
    {
        var names = typeof(Singleton).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(f => f.GetValue(singleton) is Component).Select(f => f.Name).ToArray();
        return names.Length == 0 ? "none yet" : string.Join(", ", names);
    }
}
