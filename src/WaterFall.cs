/*
 * Builds and plays a 2D water stream. On spawn it moves a falling point from the object's position
 * under gravity and circle-casts each step. The point reflects off colliders and stops at a floor
 * height, the length limit, the bounce limit or the minimum width. The result is stored as
 * segments carrying widths, plus bounce markers placed at cumulative distances. A coroutine then
 * grows a visible head along that path, holds it, and pulls a tail after it. Each unpaused frame
 * it redraws the LineRenderer for the tail-to-head window, toggles pooled splashes at markers
 * inside the window, and probes for IBonkable objects to fill their fractional bonk meters. The
 * bounce-state exit events stop bonking and request the retract; once the tail meets the head the
 * object goes back to the pool or is deactivated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class Waterfall : MonoBehaviour, ISpawnBehavior
{
    [Header("References")]
    public PooledObjectData pooledObjectReference;
    /// <summary>
    /// Positions are written in world coordinates, and its width curve is replaced on every path
    /// build.
    /// </summary>
    public LineRenderer line;

    // ------------------------------
    //  PATH ELEMENTS & RULES
    // ------------------------------
    [Header("Collision & Flow")]
    public LayerMask collisionMask;
    /// <summary>
    /// The stream starts straight down at this speed; it also sets the first step time, e.g.
    /// spacing 0.2 at speed 20 gives dt 0.01.
    /// </summary>
    public float initialDownSpeed = 20f;
    /// <summary>
    /// Added to the velocity only on steps with no hit; a step that ends in a bounce keeps the
    /// reflected velocity without this step's gravity.
    /// </summary>
    public float gravity = 60f;
    /// <summary>
    /// Scales the reflected velocity; a result near zero length falls back to a sideways push along
    /// the surface tangent.
    /// </summary>
    public float bounceSpeedMultiplier = 1.0f;
    [Tooltip("If reflections look inverted for your setup, flip this.")]
    public bool invertCollisionNormal = false;

    // Path generation
    public float vertexSpacing = 0.20f;     // spatial resolution
    /// <summary>
    /// Radius of the circle swept along each step; it is also added to the push-off after a hit, so
    /// the next cast starts clear of the surface.
    /// </summary>
    public float collisionRadius = 0.05f;   // circle cast radius along step
    /// <summary>
    /// Compared with the summed segment length at the start of each simulation pass, so the final
    /// path can exceed it by up to one segment.
    /// </summary>
    public float maxTotalLength = 60f;      // safety limit
    /// <summary>
    /// The loop stops once the bounce count is greater than this, so up to maxBounces + 1
    /// reflections can be recorded.
    /// </summary>
    public int maxBounces = 10;
    [Tooltip("Small push off the surface after a hit to avoid immediately re-hitting the same face.")]
    public float postHitSeparation = 0.01f;
    
    // ------------------------------
    // BOUNCE CONSTRAINTS
    // ------------------------------
    [Header("Bounce Constraints")]
    [Tooltip("If true, once the stream bounces off an object, it will never bounce that object again.")]
    public bool avoidBouncingSameObjectTwice = true;
    [Tooltip("When true, treat all colliders under the same root GameObject as the same 'object'.")]
    public bool trackBounceByRootObject = true;
    /// <summary>
    /// Collider or root instance IDs already bounced off during the current build; the cast skips
    /// hits whose ID is stored here, and it is cleared on spawn and disable.
    /// </summary>
    private readonly HashSet<int> _bouncedObjectIds = new HashSet<int>();


    // ------------------------------
    //  WIDTH
    // ------------------------------
    [Header("Width")]
    public float initialWidth = 4f;
    /// <summary>
    /// Each bounce clamps the width to this floor, and the loop stops once width is within 0.0001
    /// of it; with widths 4, 1 and loss 1 the path ends right after the third bounce.
    /// </summary>
    public float minWidth = 1f;
    public float widthLossPerBounce = 1f;

    // ------------------------------
    //  REVEAL / RETRACT
    // ------------------------------
    [Header("Reveal / Retract")]
    public float revealSpeed = 24f;  // units/sec along path while revealing
    /// <summary>
    /// The hold is skipped entirely when a retract was requested before the head finished
    /// revealing.
    /// </summary>
    public float holdDuration = 3f;  // seconds to hold at full path
    public float retractSpeed = 24f; // units/sec during retract

    // ------------------------------
    //  BONKING
    // ------------------------------
    [Header("Bonking")]
    public float bonksPerSecond = 5f;         // "bonk rate"
    /// <summary>
    /// Passed unchanged as bonkerPower for every whole bonk; stream width scales the bonk rate, not
    /// this power.
    /// </summary>
    public double bonkPowerPerHit = 0.1;
    /// <summary>
    /// Each segment chunk gets ceil(length / spacing) + 1 probes, e.g. a chunk of 1.0 at 0.35 gives
    /// four probes.
    /// </summary>
    public float bonkSampleSpacing = 0.35f;
    /// <summary>
    /// Radius of the overlap probe; unlike the path cast, the probe uses no layer mask.
    /// </summary>
    public float bonkRadius = 0.25f;

    [Header("Floor Cutoff")]
    [Tooltip("If enabled, the waterfall path stops when it crosses this world-space Y.")]
    public bool useFloorY = true;
    /// <summary>
    /// The path ends at the interpolated point where a step starts above this height and ends at or
    /// below it.
    /// </summary>
    public float floorY = -5f;
    [Tooltip("If true, a splash VFX is shown at the floor hit (when the visible window reaches it).")]
    public bool spawnSplashOnFloorHit = true;

    
    [Header("Bounce Splash VFX")]
    [Tooltip("Looping particle prefab (pooled) to show at each bounce while covered by water.")]
    public PooledObjectData splashVfxPooledObject;
    [Tooltip("Rotate splash so its local 'up' points along the surface normal used for reflection.")]
    public bool alignSplashToNormal = true;
    [Tooltip("Parent splashes to the waterfall object (off = world).")]
    public bool parentSplashesToWaterfall = false;
    [Tooltip("Offset along normal (out from surface).")]
    public float splashOffsetAlongNormal = 0.02f;
    [Tooltip("Extra Z-rotation (degrees) applied after aligning to normal.")]
    public float splashNormalAngleOffsetDeg = 0f;
    [Tooltip("Offset along surface tangent.")]
    public float splashOffsetAlongTangent = 0f;
    [Tooltip("Uniform base scale for spawned splashes.")]
    public float splashBaseScale = 1f;
    /// <summary>
    /// The width ratio is clamped to at most 1, so a splash never grows past the base scale.
    /// </summary>
    [Tooltip("Multiply base scale by (widthAtBounce / initialWidth).")]
    public bool scaleSplashByWidth = true;
    [Tooltip("Distance padding so splashes turn on slightly after the head reaches the bounce and off slightly after the tail leaves.")]
    public float splashWindowPadding = 0.02f;

    // ------------------------------
    //  START SFX / VFX
    // ------------------------------
    
    public SFXInfo startSFX;   
    public PooledObjectData startVFX;

    // ------------------------------
    //  INTERNALS
    // ------------------------------

    // Path & segments
    private readonly List<Vector2> _pathPoints = new List<Vector2>();
    /// <summary>
    /// Straight pieces between consecutive path points, each carrying the width current when it was
    /// closed; their lengths sum to _totalLength, and every distance lookup walks them in order.
    /// </summary>
    private readonly List<Segment> _segments = new List<Segment>();
    /// <summary>
    /// Markers are structs, so each change is written back into the list by index.
    /// </summary>
    private readonly List<BounceMarker> _bounces = new List<BounceMarker>(16);

    // Bonk meters per collider (persist between frames)
    private readonly Dictionary<IBonkable, float> _bonkMeters = new Dictionary<IBonkable, float>();
    /// <summary>
    /// Reused buffer that lets pruning collect keys first and remove them after enumerating the
    /// dictionary.
    /// </summary>
    private readonly List<IBonkable> _bonkablesToRemove = new List<IBonkable>(64);

    // Reveal/retract state
    private float _totalLength;
    /// <summary>
    /// Distance along the path of the visible head; the visible window always runs from _tailLength
    /// to this value.
    /// </summary>
    private float _revealedLength;
    /// <summary>
    /// Distance along the path of the visible tail; it only grows during the retract phase.
    /// </summary>
    private float _tailLength;
    /// <summary>
    /// Set by the bounce-state exit handler; it ends the reveal and hold early but never skips the
    /// retract.
    /// </summary>
    private bool _retractRequested;
    /// <summary>
    /// Gates BonkAlongWindow; cleared when the bounce state ends and set again on spawn.
    /// </summary>
    private bool _bonkingEnabled = true;

    /// <summary>
    /// Editor reset: world space matches the world points written by SetPosition, and the corner
    /// and cap vertices round off bends at bounce points.
    /// </summary>
    void Reset()
    {
        line = GetComponent<LineRenderer>();
        if (line != null)
        {
            line.positionCount = 0;
            line.useWorldSpace = true;
            line.numCornerVertices = 4;
            line.numCapVertices = 4;
        }
    }

    void OnEnable()
    {
        // Normal and early exits of the bounce state both route to the same handler; these static
        // subscriptions are removed in OnDisable.
        if (!line) line = GetComponent<LineRenderer>();
        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
        GameStateMachine.ExitingBounceStateEarlyAction += OnBounceStateExited;
    }

    /// <summary>
    /// Deactivation, including the fallback in ReturnToPool, stops the coroutine and clears all
    /// per-spawn state.
    /// </summary>
    void OnDisable()
    {
        StopAllCoroutines();
        _pathPoints.Clear();
        _segments.Clear();
        _bonkMeters.Clear();
        _bouncedObjectIds.Clear();
        // ClearAllSplashInstances reads _bounces, so it must run before _bounces.Clear or live
        // splash instances would never be despawned.
        ClearAllSplashInstances();
        _bounces.Clear();
        if (line) line.positionCount = 0;
        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
        GameStateMachine.ExitingBounceStateEarlyAction -= OnBounceStateExited;
    }

    /// <summary>
    /// Pool spawn entry: it resets the lists, meters and flags left from a previous use, then
    /// builds the path from the current position and starts the reveal, which reads _totalLength
    /// and the segments.
    /// </summary>
    public void OnSpawn()
    {
        StopAllCoroutines();
        _pathPoints.Clear();
        _segments.Clear();
        _bonkMeters.Clear();
        _bouncedObjectIds.Clear();
        // Same ordering as in OnDisable: splashes are despawned while their markers still exist.
        ClearAllSplashInstances();
        _bounces.Clear();
        _retractRequested = false;
        _bonkingEnabled = true;

        if (!line) line = GetComponent<LineRenderer>();
        // Hides the line until the first window update.
        line.positionCount = 0;
        // New global multiplier system: reset globals to neutral each spawn
        line.widthMultiplier = 1f;
        // Width curve will be assigned once BuildPath computes _totalLength.
        line.widthCurve = new AnimationCurve(
            new Keyframe(0f, initialWidth),
            new Keyframe(1f, initialWidth)
        );

        // The position is converted to Vector2, so the path drops the transform's z.
        BuildPath(transform.position);
        StartCoroutine(RevealHoldRetractRoutine());

        if (startVFX != null)
        {
            startVFX.Spawn(transform.position, new Quaternion());
        }

        startSFX.Play(transform.position);
    }

    // ---------- PATH BUILD ----------
    private void BuildPath(Vector2 startPos)
    {
        // Each pass picks dt so a step covers about vertexSpacing, then tests a floor crossing and
        // a swept circle cast over that step. It then ends at the floor, reflects at the nearest
        // hit, or takes the full step under gravity; newly added point pairs become Segments
        // carrying the current width.
        _pathPoints.Add(startPos);

        Vector2 curPos = startPos;
        Vector2 velocity = new Vector2(0f, -initialDownSpeed);
        float width = initialWidth;
        float totalDist = 0f;

        // Hard cap of 5000 passes that applies regardless of the length, width and bounce limits.
        int safety = 0;
        int bounceCount = 0;
        // Distance moved since the last added vertex; AddVertexIfFarEnough resets it whenever it
        // adds a point.
        float sinceLast = 0f;

        while (safety++ < 5000)
        {
            if (totalDist >= maxTotalLength || width <= minWidth + 0.0001f || bounceCount > maxBounces) break;

            float speed = Mathf.Max(0.01f, velocity.magnitude);
            // The floors keep dt positive near zero speed; above a certain speed the 0.01 floor
            // makes steps longer than vertexSpacing, e.g. speed 40 gives a 0.4 step for spacing
            // 0.2.
            float dt = Mathf.Max(0.01f, vertexSpacing / speed);

            // Apply gravity
            Vector2 prospectiveVelocity = velocity + Vector2.down * gravity * dt;
            // The position uses the velocity from before this step's gravity, and
            // prospectiveVelocity is kept only if the step is not interrupted.
            Vector2 nextPos = curPos + velocity * dt; // simple explicit

            // Straight step from curPos -> nextPos
            Vector2 step = nextPos - curPos;
            float stepLen = step.magnitude;

            // Check floor plane crossing first so reveal can stop exactly at floorY.
            float floorT = -1f;
            float floorHitDist = float.MaxValue;
            if (useFloorY && stepLen > 1e-5f)
            {
                // Only a downward crossing from strictly above counts; a step that starts at or
                // below floorY never triggers it.
                bool startAbove = curPos.y > floorY;
                bool endAtOrBelow = nextPos.y <= floorY;
                if (startAbove && endAtOrBelow)
                {
                    float dy = (nextPos.y - curPos.y);
                    if (Mathf.Abs(dy) < 1e-6f) dy = (dy >= 0f ? 1e-6f : -1e-6f);
                    // E.g. curPos.y −4.9, nextPos.y −5.1 and floorY −5 give dy −0.2 and floorT
                    // 0.5, so the crossing sits halfway along the step.
                    floorT = (floorY - curPos.y) / dy;
                    floorT = Mathf.Clamp01(floorT);
                    floorHitDist = floorT * stepLen;
                }
            }

            // Circle cast for collisions along the step (so we don't skip tiny objects)
            RaycastHit2D? hit = null;
            float hitDist = float.MaxValue;
            if (stepLen > 1e-5f)
            {
                Vector2 dir = step.normalized;
                // All hits along the step are scanned for the closest usable one; hits on objects
                // already bounced off are skipped, so the stream passes through them.
                var hits = Physics2D.CircleCastAll(curPos, collisionRadius, dir, stepLen, collisionMask);
                foreach (var h in hits)
                {
                    if (!h.collider) continue;
                    if (avoidBouncingSameObjectTwice)
                    {
                        int id = GetBounceObjectId(h.collider);
                        if (_bouncedObjectIds.Contains(id)) continue; // skip already bounced object
                    }

                    if (h.distance < hitDist)
                    {
                        hitDist = h.distance;
                        hit = h;
                    }
                }
            }

            // If the floor crossing occurs before any collider hit, stop path here.
            if (floorT >= 0f && floorHitDist <= hitDist)
            {
                Vector2 floorHitPos = Vector2.Lerp(curPos, nextPos, floorT);

                // Add vertex at the floor crossing so rendered water ends here.
                AddVertexIfFarEnough(floorHitPos, ref sinceLast);

                // Close final segment
                if (_pathPoints.Count >= 2)
                {
                    // Every branch closes a segment this way: the last two points form a segment
                    // only if they are more than 1e-4 apart, and only added segments count toward
                    // totalDist.
                    float seg = Vector2.Distance(_pathPoints[_pathPoints.Count - 2], _pathPoints[_pathPoints.Count - 1]);
                    if (seg > 1e-4f)
                    {
                        _segments.Add(new Segment
                        {
                            a = _pathPoints[_pathPoints.Count - 2],
                            b = _pathPoints[_pathPoints.Count - 1],
                            width = width,
                            length = seg
                        });
                        totalDist += seg;
                    }
                }

                if (spawnSplashOnFloorHit)
                {
                    // The floor marker uses an upward normal and the distance after the final
                    // segment, so its splash appears when the head reaches the end.
                    _bounces.Add(new BounceMarker { pos = floorHitPos, normal = Vector2.up, widthAtBounce = width, dist = totalDist, instance = null, active = false });
                }

                break;
            }

            if (hit.HasValue)
            {
                // The contact point becomes a vertex even when it is closer than vertexSpacing to
                // the previous one, so the bend lands on the surface.
                RaycastHit2D h = hit.Value;

                // Advance along straight segment up to hit point
                Vector2 hitPos = h.point;

                // Add vertices: include hitPos
                AddVertexIfFarEnough(hitPos, ref sinceLast);

                // Close the current straight piece
                if (_pathPoints.Count >= 2)
                {
                    float seg = Vector2.Distance(_pathPoints[_pathPoints.Count - 2], _pathPoints[_pathPoints.Count - 1]);
                    if (seg > 1e-4f)
                    {
                        _segments.Add(new Segment
                        {
                            a = _pathPoints[_pathPoints.Count - 2],
                            b = _pathPoints[_pathPoints.Count - 1],
                            width = width,
                            length = seg
                        });
                        totalDist += seg;
                    }
                }

                // Reflection
                Vector2 normal = invertCollisionNormal ? -h.normal : h.normal;

                // Record bounce for splash VFX
                _bounces.Add(new BounceMarker { pos = hitPos, normal = normal, widthAtBounce = width, dist = totalDist, instance = null, active = false });

                // Reflect velocity across normal + optional speed scaling
                Vector2 reflected = Vector2.Reflect(velocity, normal);

                // Optional: dampen or boost speed after hit (1.0 = same speed)
                reflected *= bounceSpeedMultiplier;

                // Prevent degenerate 0-length directions
                if (reflected.sqrMagnitude < 1e-6f)
                {
                    // fallback: push along tangent-ish direction
                    reflected = new Vector2(-normal.y, normal.x) * Mathf.Max(velocity.magnitude * 0.5f, 0.5f);
                }

                // Push start slightly off the surface to avoid immediate re-hit
                curPos = hitPos + normal * (collisionRadius + postHitSeparation);
                velocity = reflected;

                // Remember the object we just bounced off so we don't immediately bounce the same one again
                if (avoidBouncingSameObjectTwice)
                {
                    // The ID is recorded after this step's cast, so it only filters later steps.
                    _bouncedObjectIds.Add(GetBounceObjectId(h.collider));
                }

                // Width loss on bounce (hard cut)
                width = Mathf.Max(minWidth, width - widthLossPerBounce);
                bounceCount++;
            }
            else
            {
                // No collision, take full straight step
                curPos = nextPos;
                velocity = prospectiveVelocity;

                // A vertex is added only once the accumulated distance reaches vertexSpacing, so
                // several short steps merge into one segment.
                sinceLast += stepLen;
                // Add a path vertex whenever we travel far enough
                if (sinceLast >= vertexSpacing)
                {
                    AddVertexIfFarEnough(curPos, ref sinceLast);

                    if (_pathPoints.Count >= 2)
                    {
                        float seg = Vector2.Distance(_pathPoints[_pathPoints.Count - 2], _pathPoints[_pathPoints.Count - 1]);
                        if (seg > 1e-4f)
                        {
                            _segments.Add(new Segment
                            {
                                a = _pathPoints[_pathPoints.Count - 2],
                                b = _pathPoints[_pathPoints.Count - 1],
                                width = width,
                                length = seg
                            });
                            totalDist += seg;
                        }
                    }
                }
            }
        }

        // Total length of constructed segments
        _totalLength = 0f;
        // Recomputed from the stored segments, giving the same value as totalDist.
        for (int i = 0; i < _segments.Count; i++) _totalLength += _segments[i].length;

        // With fewer than two points there are no segments; a 0.1 downward piece gives the reveal,
        // window and width curve a nonzero length.
        if (_pathPoints.Count < 2)
        {
            // Degenerate safety: create a tiny downward nudge
            _pathPoints.Add(startPos + Vector2.down * 0.1f);
            _segments.Add(new Segment { a = startPos, b = startPos + Vector2.down * 0.1f, width = initialWidth, length = 0.1f });
            _totalLength = 0.1f;
        }

        // Initially draw a degenerate line with 2 points collapsed to first point
        line.positionCount = 2;
        line.SetPosition(0, _pathPoints[0]);
        line.SetPosition(1, _pathPoints[0]);

        // ----- Build Width Curve -----
        // Normalize segment start distances to 0..1 and create keys.
        var keys = new List<Keyframe>();
        // t is the normalized cumulative distance including segment i's own length; when the width
        // changes, keys 0.0001 apart make the curve jump instead of blending.
        float run = 0f;
        float prevW = (_segments.Count > 0) ? _segments[0].width : initialWidth;
        // First key at time 0 with first segment's width
        keys.Add(new Keyframe(0f, prevW));
        for (int i = 0; i < _segments.Count; i++)
        {
            run += _segments[i].length;
            float t = Mathf.Clamp01(_totalLength <= 0f ? 1f : (run / _totalLength));
            float w = _segments[i].width;
            // Only add keys when width actually changes to keep the curve compact
            if (Mathf.Abs(w - prevW) > 1e-3f)
            {
                // Add hard step: key at (t-epsilon) with prevW, and key at t with w
                keys.Add(new Keyframe(Mathf.Max(0f, t - 0.0001f), prevW));
                keys.Add(new Keyframe(t, w));
                prevW = w;
            }
        }
        // Guarantee at least two keys for AnimationCurve
        if (keys.Count == 1)
        {
            keys.Add(new Keyframe(1f, keys[0].value));
        }
        // Reset line.widthMultiplier globally to 1 and set the curve holding the absolute widths
        line.widthMultiplier = 1f;
        line.widthCurve = new AnimationCurve(keys.ToArray());
    }

    /// <summary>
    /// Returns 0 for a missing collider; with trackBounceByRootObject, all colliders under one root
    /// share that root's ID, so bouncing off one excludes the rest.
    /// </summary>
    private int GetBounceObjectId(Collider2D col)
    {
        if (!col) return 0;
        if (trackBounceByRootObject)
        {
            var root = col.transform.root;
            return root ? root.GetInstanceID() : col.GetInstanceID();
        }
        return col.GetInstanceID();
    }

    /// <summary>
    /// Rejects points within 0.001 of the last one; sinceLast resets only when a point is actually
    /// added.
    /// </summary>
    private void AddVertexIfFarEnough(Vector2 p, ref float sinceLast)
    {
        // Avoid duplicates
        if (_pathPoints.Count == 0 || Vector2.Distance(_pathPoints[_pathPoints.Count - 1], p) >= 1e-3f)
        {
            _pathPoints.Add(p);
            sinceLast = 0f;
        }
    }

    // ---------- REVEAL/HOLD/RETRACT ----------
    private IEnumerator RevealHoldRetractRoutine()
    {
        // Reset reveal/retract state
        _revealedLength = 0f;
        // Three phases yield once per frame and advance only when unpaused: the head moves at
        // revealSpeed up to _totalLength, a timer holds for holdDuration, then the tail moves at
        // retractSpeed until it meets the head. With the defaults, a 12-long path reveals in 0.5
        // s, holds 3 s and retracts in 0.5 s.
        _tailLength = 0f;

        // REVEAL (head extends)
        while (_revealedLength < _totalLength && !_retractRequested)
        {
            // Paused frames still yield, so nothing advances or bonks but the routine stays alive.
            if (!IsPaused())
            {
                // Move along path
                _revealedLength = Mathf.Min(_totalLength, _revealedLength + revealSpeed * Time.deltaTime);

                // Update line visibility from tail..head
                UpdateLineByWindow(_tailLength, _revealedLength);
                UpdateSplashVisibility(_tailLength, _revealedLength);

                // Bonk sampling along the visible window
                BonkAlongWindow(_tailLength, _revealedLength);
            }

            yield return null;
        }

        // HOLD (or immediate retract if requested early)
        float timer = _retractRequested ? holdDuration : 0f;
        // If the retract flag was set during the reveal, the timer starts full and this loop is
        // skipped.
        while (timer < holdDuration && !_retractRequested)
        {
            if (!IsPaused())
            {
                timer += Time.deltaTime;
                UpdateLineByWindow(_tailLength, _revealedLength);
                UpdateSplashVisibility(_tailLength, _revealedLength);
                // continue bonking while visible (simulates steady stream)
                BonkAlongWindow(_tailLength, _revealedLength);
            }
            yield return null;
        }

        // RETRACT (tail catches up)
        while (_tailLength < _revealedLength)
        {
            // Runs regardless of the flag, and bonking is not called here, so the shrinking stream
            // no longer hits objects.
            if (!IsPaused())
            {
                _tailLength = Mathf.Min(_revealedLength, _tailLength + retractSpeed * Time.deltaTime);
                UpdateLineByWindow(_tailLength, _revealedLength);
                UpdateSplashVisibility(_tailLength, _revealedLength);
            }
            yield return null;
        }

        // Done — clear and return to pool
        ClearAllSplashInstances();
        // ReturnToPool may deactivate the object, which also runs OnDisable's cleanup.
        ReturnToPool();
    }

    // ---------- LINE WINDOW UPDATE ----------
    private void UpdateLineByWindow(float tail, float head)
    {
        // An empty or near-zero window hides the line by clearing its positions.
        if (head - tail <= 1e-4f || _segments.Count == 0)
        {
            line.positionCount = 0;
            return;
        }

        // Gather world positions between t0..t1
        var positions = SampleWindowPositions(tail, head);

        // Apply to line
        line.positionCount = positions.Count;
        for (int i = 0; i < positions.Count; i++)
            line.SetPosition(i, positions[i]);
    }

    // Sample evenly along segments between [tail..head], returns world points
    private List<Vector3> SampleWindowPositions(float tail, float head)
    {
        // The first overlapping segment adds the exact tail point, then each overlapping segment
        // adds its clipped end, so bends become vertices and the last point is the head. E.g. two
        // length-1 segments and the window 0.5 to 1.5 give points at 0.5, 1.0 and 1.5 along the
        // path.
        var points = new List<Vector3>(16);
        float run = 0f;
        bool started = false;

        // Walk segments cumulatively
        for (int i = 0; i < _segments.Count; i++)
        {
            var sgm = _segments[i];
            float segStart = run;
            run += sgm.length;

            // Skip segments fully before tail
            if (run < tail) continue;

            // Stop once segment entirely after head
            if (segStart > head) break;

            // Compute local t0,t1 inside this segment
            float localT0 = Mathf.Clamp((tail - segStart), 0f, sgm.length);
            float localT1 = Mathf.Clamp((head - segStart), 0f, sgm.length);

            Vector2 p0 = sgm.a + (sgm.b - sgm.a) * (localT0 / Mathf.Max(1e-4f, sgm.length));
            Vector2 p1 = sgm.a + (sgm.b - sgm.a) * (localT1 / Mathf.Max(1e-4f, sgm.length));

            // For a smoother reveal, add the precise start (inside segment)
            if (!started)
            {
                points.Add(p0);
                started = true;
            }

            // Always add the end point (inside segment)
            points.Add(p1);
        }

        // Safety: at least 2 points
        if (points.Count == 0)
        {
            // When no segment overlaps, one point added twice gives a zero-length line at the
            // head.
            Vector2 p = GetPointAtDistance(head);
            points.Add(p);
            points.Add(p);
        }

        return points;
    }

    private Vector2 GetPointAtDistance(float d)
    {
        // Stops at the first segment whose cumulative end reaches d and interpolates inside it;
        // falls back to the last segment end, or the object position when there are no segments.
        d = Mathf.Clamp(d, 0f, _totalLength);
        float run = 0f;
        for (int i = 0; i < _segments.Count; i++)
        {
            var sgm = _segments[i];
            if (run + sgm.length >= d)
            {
                float local = (d - run) / Mathf.Max(1e-4f, sgm.length);
                return Vector2.Lerp(sgm.a, sgm.b, local);
            }
            run += sgm.length;
        }
        return _segments.Count > 0 ? _segments[_segments.Count - 1].b : (Vector2)transform.position;
    }

    private void UpdateSplashVisibility(float tail, float head)
    {
        // Compares each marker's distance with the window widened by splashWindowPadding at both
        // ends; only changes of state spawn or despawn.
        if (_bounces.Count == 0) return;

        float tailWithPad = Mathf.Max(0f, tail - splashWindowPadding);
        float headWithPad = Mathf.Min(_totalLength, head + splashWindowPadding);

        for (int i = 0; i < _bounces.Count; i++)
        {
            var b = _bounces[i];
            bool shouldBeActive = (b.dist >= tailWithPad && b.dist <= headWithPad);

            if (shouldBeActive && !b.active)
            {
                b.instance = SpawnSplashInstance(b.pos, b.normal, b.widthAtBounce);
                // Stays false when the spawn fails or yields an inactive object, so the spawn is
                // retried on later frames while the marker is inside the window.
                b.active = (b.instance != null && b.instance.activeInHierarchy);
                // BounceMarker is a struct, so the modified copy must be stored back.
                _bounces[i] = b;
            }
            else if (!shouldBeActive && b.active)
            {
                DespawnSplashInstance(b.instance);
                b.instance = null;
                b.active = false;
                _bounces[i] = b;
            }
        }
    }

    private GameObject SpawnSplashInstance(Vector2 hitPos, Vector2 normal, float widthAtBounce)
    {
        // Returns null without a pool manager or prefab, which leaves the marker inactive.
        var pool = GameSingleton.Instance?.objectPoolManager;

        if (pool == null || splashVfxPooledObject == null) return null;

        Vector2 nrm = (normal.sqrMagnitude > 1e-4f) ? normal.normalized : Vector2.up;
        // The tangent is the normal rotated 90 degrees counterclockwise, used for the sideways
        // offset.
        Vector2 tan = new Vector2(-nrm.y, nrm.x);
        Vector2 pos = hitPos + nrm * splashOffsetAlongNormal + tan * splashOffsetAlongTangent;

        Quaternion rot = Quaternion.identity;
        // Turns local up onto the normal first, then applies the extra angle about the view axis.
        if (alignSplashToNormal)
        {
            // Default 'up' vector + runtime normal + optional angle
            rot = Quaternion.FromToRotation(Vector3.up, new Vector3(nrm.x, nrm.y, 0f))
                  * Quaternion.AngleAxis(splashNormalAngleOffsetDeg, Vector3.forward);
        }
        else if (Mathf.Abs(splashNormalAngleOffsetDeg) > 0.001f)
        {
            rot = Quaternion.AngleAxis(splashNormalAngleOffsetDeg, Vector3.forward);
        }

        var go = splashVfxPooledObject.Spawn(pos, rot);
        if (!go) return null;

        if (parentSplashesToWaterfall)
            go.transform.SetParent(transform, true);

        float scale = splashBaseScale;
        if (scaleSplashByWidth)
        {
            // E.g. a width of 2 against an initial 4 gives half the base scale; wider values are
            // clamped to 1.
            float t = Mathf.Clamp01(widthAtBounce / Mathf.Max(1e-4f, initialWidth));
            scale *= t;
        }
        // Floored at 0.0001 so the scale never reaches zero.
        go.transform.localScale = Vector3.one * Mathf.Max(0.0001f, scale);

        return go;
    }

    private void DespawnSplashInstance(GameObject go)
    {
        // Returns the instance to the pool when a manager and prefab reference exist; otherwise it
        // only deactivates it.
        if (!go) return;

        ObjectPoolManager mgr = Singleton.Instance?.objectPoolManager;

        if (mgr != null && splashVfxPooledObject != null)
            mgr.ReturnToPool(splashVfxPooledObject, go);
        else
            go.SetActive(false);
    }

    private void ClearAllSplashInstances()
    {
        // Despawns every live splash and marks its marker inactive, but keeps the markers.
        for (int i = 0; i < _bounces.Count; i++)
        {
            var b = _bounces[i];
            if (b.instance != null)
            {
                DespawnSplashInstance(b.instance);
                b.instance = null;
                b.active = false;
                _bounces[i] = b;
            }
        }
    }

    // ---------- BONK SAMPLING ----------
    private void BonkAlongWindow(float tail, float head)
    {
        // Probes points along the visible window and keeps, for each IBonkable, the highest
        // width-scaled rate seen this frame, with its sample point and segment direction. That
        // rate × deltaTime is added to the object's meter, one Bonk fires per whole unit, and the
        // fraction is kept.
        if (IsPaused()) return;             // ⬅ no bonking while paused
        if (!_bonkingEnabled) return;       // Bounce state ended

        if (_segments.Count == 0 || head - tail <= 1e-4f) return;

        // Track who we touched this frame so we only increase meters for them
        var touched = new HashSet<IBonkable>();
        // One entry per object per frame, so overlapping probes or segments don't add their rates
        // together.
        var bestHitAway = new Dictionary<IBonkable, (float delta, Vector2 hitPos, Vector2 away)>(32);
        

        float run = 0f;
        for (int i = 0; i < _segments.Count; i++)
        {
            var sgm = _segments[i];
            float segStart = run;
            run += sgm.length;

            // segment outside window?
            if (run < tail) continue;
            if (segStart > head) break;

            // local range inside this segment touched by the window
            float localT0 = Mathf.Clamp(tail - segStart, 0f, sgm.length);
            float localT1 = Mathf.Clamp(head - segStart, 0f, sgm.length);

            // how many sample points for this segment chunk
            float chunkLen = Mathf.Max(0.001f, localT1 - localT0);
            // The loop below runs count + 1 times, covering both ends of the chunk.
            int count = Mathf.Max(1, Mathf.CeilToInt(chunkLen / bonkSampleSpacing));

            // Width fraction for this segment (thinner water -> weaker bonk)
            float widthFrac = Mathf.Clamp01(sgm.width / Mathf.Max(1e-4f, initialWidth));
            float effectiveBonksPerSec = bonksPerSecond * widthFrac;

            // Zero-length segments use straight down as their direction.
            Vector2 segDirFinal = (sgm.b - sgm.a).sqrMagnitude > 1e-6f ? (sgm.b - sgm.a).normalized : Vector2.down;

            for (int k = 0; k <= count; k++)
            {
                float t = (localT0 + (chunkLen * (k / (float)count))) / Mathf.Max(1e-4f, sgm.length);
                t = Mathf.Clamp01(t);

                Vector2 sample = Vector2.Lerp(sgm.a, sgm.b, t);

                // Overlap probe around the sample point
                var hits = Physics2D.OverlapCircleAll(sample, bonkRadius);
                foreach (var col in hits) if (col)
                {
                    // Searches parents first, then children, so colliders on related objects
                    // resolve to one IBonkable.
                    var b = col.GetComponentInParent<IBonkable>() ?? col.GetComponentInChildren<IBonkable>();
                    if (b == null) continue;

                    touched.Add(b);

                    // Only a strictly higher rate replaces an entry, so ties keep the first sample
                    // point.
                    if (!bestHitAway.TryGetValue(b, out var prev) || effectiveBonksPerSec > prev.delta)
                        bestHitAway[b] = (effectiveBonksPerSec, sample, segDirFinal);
                }
            }
        }

        // Apply meter increments and bonks
        foreach (var kv in bestHitAway)
        {
            var b = kv.Key;
            var (delta, hitPos, away) = kv.Value;

            if (!_bonkMeters.TryGetValue(b, out float meter)) meter = 0f;

            // E.g. a rate of 2.5 at deltaTime 0.02 adds 0.05 per frame, so about one bonk fires
            // every 20 frames and the remainder carries over.
            meter += delta * Time.deltaTime;
            int whole = Mathf.FloorToInt(meter);
            if (whole > 0)
            {
                meter -= whole;

                // The bonk normal points against the stream's travel direction at the chosen
                // sample.
                Vector2 normal = -away;
                for (int j = 0; j < whole; j++)
                {
                    var p = new BonkParams
                    {
                        bonkerPower = bonkPowerPerHit,
                        collisionPos = hitPos,
                        normal = normal,
                        ball = null,
                        treatAsBall = false
                    };
                    b.Bonk(p);
                }
            }

            _bonkMeters[b] = meter;
        }

        PruneBonkMeters(touched);
    }

    private void PruneBonkMeters(HashSet<IBonkable> seen)
    {
        // Cheap periodic cleanup: only run occasionally if dictionary gets big
        if (_bonkMeters.Count > 256 || UnityEngine.Random.value < 0.1f)
        {
            _bonkablesToRemove.Clear();
            foreach (var kv in _bonkMeters)
            {
                if (!seen.Contains(kv.Key))
                    _bonkablesToRemove.Add(kv.Key);
            }
            for (int i = 0; i < _bonkablesToRemove.Count; i++)
                _bonkMeters.Remove(_bonkablesToRemove[i]);
            _bonkablesToRemove.Clear();
        }
    }

    // ---------- POOL ----------
    private void ReturnToPool()
    {
        // Falls back to deactivation when the pool manager or pooled reference is missing.
        if (GameSingleton.Instance != null &&
            GameSingleton.Instance.objectPoolManager != null &&
            pooledObjectReference != null)
        {
            GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, gameObject);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    // ---------- DEBUG ----------
    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 0.6f, 1f, 0.7f);
        for (int i = 0; i < _segments.Count; i++)
        {
            Gizmos.DrawLine(_segments[i].a, _segments[i].b);
        }
    }

    void OnBounceStateExited()
    {
        // Meters are cleared so no partial progress survives, and the coroutine moves to the
        // retract at its next check.
        _bonkingEnabled = false;     // stop any further bonking immediately
        _bonkMeters.Clear();
        _retractRequested = true;
            
    }

    private static bool IsPaused()
    {
        // Counts as unpaused when the singleton or pause manager is missing.
        return Singleton.Instance?.pauseManager?.isPaused == true;
    }

    private struct BounceMarker
    {
        public Vector2 pos;
        public Vector2 normal;
        public float widthAtBounce;
        /// <summary>
        /// Compared with the padded tail-to-head window to decide whether the splash shows.
        /// </summary>
        public float dist; // cumulative distance along path from start

        // runtime instance state
        public GameObject instance;
        /// <summary>
        /// True only while a spawned splash instance is active.
        /// </summary>
        public bool active;
    }

    /// <summary>
    /// Straight piece from a to b, with the stream width when it was closed and its cached length.
    /// </summary>
    private struct Segment { public Vector2 a, b; public float width, length; }
}
