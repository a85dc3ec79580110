/*
 * Declares a marker attribute that can be applied only to fields.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SmartValueIncludeAttribute : Attribute {}
