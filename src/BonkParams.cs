using UnityEngine;

/// <summary>
/// One bonk: who hit what, how hard and where. A bonker fills it and hands it to IBonkable.Bonk; the bonked side
/// (and its behaviors, which get it by ref) may change it on the way, e.g. a cabbage sets bonkedCabbage.
/// </summary>
public class BonkParams
{
    [Tooltip("The ball that bonked, if a ball did.")]
    public Ball ball;
    [Tooltip("Bonks from other bonkers count as ball bonks where this is set.")]
    public bool treatAsBall;
    public IBonkable bonkable;
    public Cabbage bonkedCabbage;
    [Tooltip("The chatter avatar that was bonked, if one was.")]
    public ChatterAvatar bonkedAvatar;
    [Tooltip("Points a bonk is worth before the bonked object's multiplier.")]
    public double bonkerPower = 1;
    [Tooltip("World point of the hit; zero when the bonker gave none.")]
    public Vector2 collisionPos;
    [Tooltip("Direction of the hit, from the bonker into the bonked object.")]
    public Vector2 normal;
    [Tooltip("The bonker plays its own sound, so the bonked object plays none.")]
    public bool overrideSFX;

    /// <summary>
    /// Bonks each of the bonkables once, each with params of its own.
    /// </summary>
    public static void BonkEach(IBonkable[] bonkables, Ball ball, bool treatAsBall, double power, Vector2 point, Vector2 normal)
    {
        foreach (IBonkable bonkable in bonkables)
        {
            bonkable.Bonk(new BonkParams
            {
                ball = ball,
                treatAsBall = treatAsBall,
                bonkable = bonkable,
                bonkerPower = power,
                collisionPos = point,
                normal = normal
            });
        }
    }
}
