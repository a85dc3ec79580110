/*
 * Defines a float computed from a chatter's state, plus the parameters it reads. Callers pass
 * either a ChatterInfo or a user name with a lookup function. Subclasses turn these into a number
 * through GetChatFloat, and the two description methods wrap the subclass's localized description
 * in a shared quantity or bonk-power multiplier template.
 */
using UnityEngine;
using System;
using UnityEngine.Localization;

[Serializable]
public class ChatFloatParams
{
    public ChatterInfo chatterInfo;
    public string userName;
    public Func<string, ChatterInfo> resolveChatterInfoByName;
    public float nowUnscaledTime;

    public ChatFloatParams(ChatterInfo chatterInfo = null, string userName = null, Func<string, ChatterInfo> resolve = null, float nowUnscaledTime = -1f)
    {
        this.chatterInfo = chatterInfo;
        this.userName = userName;
        this.resolveChatterInfoByName = resolve;
        // A negative time, including the -1 default, is replaced by the current unscaled time at
        // construction.
        this.nowUnscaledTime = nowUnscaledTime >= 0f ? nowUnscaledTime : Time.unscaledTime;
    }

    public ChatterInfo ResolveChatterInfo()
    {
        // A supplied ChatterInfo wins over the name lookup; with neither usable, callers get null.
        if (chatterInfo != null) return chatterInfo;
        if (!string.IsNullOrEmpty(userName) && resolveChatterInfoByName != null)
            return resolveChatterInfoByName(userName);
        return null;
    }
}

[Serializable]
public abstract class ChatFloat
{
    public abstract float GetChatFloat(ChatFloatParams chatFloatParams);
    public abstract LocalizedString GetFloatDescriptionLoc();

    static SmartDescription quantityMultDescriptionTemplate = new SmartDescription() { templateLoc = new("Effects", "multiplyQuantity") };
    static SmartDescription bonkMultDescriptionTemplate = new SmartDescription() { templateLoc = new("Effects", "multiplyBonkPower") };

    public virtual string GetFullQuantityMultDescription()
    {
        // Both templates are static and shared by every ChatFloat, so the description is set right
        // before each render.
        quantityMultDescriptionTemplate.description = GetFloatDescriptionLoc();
        return quantityMultDescriptionTemplate.GetDescription();
    }

    public virtual string GetFullBonkMultDescription()
    {
        bonkMultDescriptionTemplate.description = GetFloatDescriptionLoc();
        return bonkMultDescriptionTemplate.GetDescription();
    }

}
