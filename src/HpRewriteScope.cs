/*
 * Keeps a per-thread stack of damage-rewrite frames that damage prefixes push and a later HP-write
 * prefix consumes through TryApply. Each frame records an optional victim, an armed flag and a
 * multiplier, and an unarmed frame is marked consumed as soon as it is pushed. TryApply looks only
 * at the nearest stored frame. It skips a consumed frame, and it skips a bound frame whose victim
 * pointer provably differs from the caller. Otherwise it scales the damage and marks that frame
 * and every frame beneath it consumed. Depth only shrinks through RestoreDepth, so callers record
 * Depth before pushing and hand it back afterwards.
 */
using System;
using Player;
using UnityEngine;

namespace RFFPlus
{
    // ============================================================
    //  HP-REWRITE SCOPE — the link between the damage prefixes and
    //  OnIncomingDamage's forward-only rewrite. Thread-static, BOUNDED
    //  (no growth on loss), consumable.
    //
    //  Receive frames store their victim and are consumed only by
    //  OnIncomingDamage on THAT native object; identity is compared by
    //  native pointer. Different victims NEVER consume each other's frame.
    // ============================================================
    internal static class HpRewriteScope
    {
        /// <summary>
        /// Only the first eight pushes get a stored frame. Deeper pushes still count in _depth, so
        /// the depth bookkeeping stays balanced, but TryApply cannot see them.
        /// </summary>
        private const int MaxDepth = 8;

        /// <summary>
        /// Allocated lazily on each thread's first push. Slots above the current depth keep stale
        /// data until a later push at that index overwrites them.
        /// </summary>
        [ThreadStatic] private static Frame[] _frames;
        [ThreadStatic] private static bool[]  _consumed;
        /// <summary>
        /// Counts every push, including those past MaxDepth, so it can exceed the array length;
        /// index the arrays through Limit.
        /// </summary>
        [ThreadStatic] private static int     _depth;

        // Raw depth; patch finalizers restore it on every exit path.
        internal static int Depth => _depth;

        internal static void EnterLimb(bool armed, float multiplier)
        {
            Push(victim: null, armed, multiplier);
        }

        internal static void EnterReceive(Dam_PlayerDamageBase victim, bool armed, float multiplier)
        {
            Push(victim, armed, multiplier);
        }

        internal static void RestoreDepth(int depth)
        {
            // A negative value is ignored, and a higher depth never raises the current one, so a
            // late or repeated restore can only shrink the stack. Example: at depth 3,
            // RestoreDepth(1) gives 1; a later RestoreDepth(2) leaves it at 1. Frames are not
            // cleared, only hidden.
            if (depth < 0)
                return;
            if (_depth > depth)
                _depth = depth;
        }

        internal enum IdentityMatch
        {
            Same = 0,
            Different = 1,
            Unknown = 2
        }

        internal readonly struct ApplyResult
        {
            internal readonly bool Applied;
            internal readonly string Reason;
            internal readonly int Depth;
            internal readonly long VictimPointer;
            internal readonly long InstancePointer;
            internal readonly bool VictimBound;
            internal readonly bool Armed;

            internal ApplyResult(bool applied, string reason, int depth,
                                 long victimPointer, long instancePointer,
                                 bool victimBound, bool armed)
            {
                Applied = applied;
                Reason = reason;
                Depth = depth;
                VictimPointer = victimPointer;
                InstancePointer = instancePointer;
                VictimBound = victimBound;
                Armed = armed;
            }

            /// <summary>
            /// Reason is null on a plain success or an empty stack, so only skips and
            /// unreadable-pointer applies produce a report.
            /// </summary>
            internal bool NeedsReport => !string.IsNullOrEmpty(Reason);
        }

        /// <summary>Compare two native Dam_PlayerDamageBase wrappers.</summary>
        internal static IdentityMatch CompareNativeIdentity(Dam_PlayerDamageBase a, Dam_PlayerDamageBase b,
                                                            out long pointerA, out long pointerB)
        {
            pointerA = SafePointer(a);
            pointerB = SafePointer(b);

            // Pointers decide only when both are non-zero; equal pointers mean the same native
            // object even when the managed wrappers differ.
            if (pointerA != 0 && pointerB != 0)
                return pointerA == pointerB ? IdentityMatch.Same : IdentityMatch.Different;

            // Fallbacks when pointer is unavailable.
            if (a == null && b == null)
                return IdentityMatch.Same;
            if (a == null || b == null)
                return IdentityMatch.Different;

            // Both non-null but pointers unreadable — NOT proven same instance.
            return IdentityMatch.Unknown;
        }

        /// <summary>
        /// Returns 0 for null or when reading the native pointer throws, and callers treat 0 as
        /// unreadable.
        /// </summary>
        private static long SafePointer(Dam_PlayerDamageBase damage)
        {
            if (damage == null)
                return 0;
            try
            {
                return damage.Pointer.ToInt64();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Forward-only, disjoint-first. Mismatch never consumes another victim's scope.</summary>
        internal static ApplyResult TryApply(Dam_PlayerDamageBase instance, ref float damage)
        {
            // With nothing pushed there is nothing to apply, and the null reason keeps NeedsReport
            // false.
            int limit = Limit;
            if (limit == 0)
                return new ApplyResult(false, null, 0, 0, 0, false, false);

            // Only the nearest stored frame is examined; past MaxDepth this is the eighth frame,
            // not the innermost push.
            int top = limit - 1;
            Frame f = _frames[top];
            bool victimBound = f.Victim != null;

            // Disjoint: already consumed, or never armed.
            if (_consumed[top])
            {
                // Unarmed frames are pushed already consumed, so they report nearest-unarmed
                // rather than a second use.
                string reason = f.Armed ? "already-consumed" : "nearest-unarmed";
                return new ApplyResult(false, reason, limit,
                    SafePointer(f.Victim), SafePointer(instance), victimBound, f.Armed);
            }

            // Pointer identity first. A proven different victim is skipped;
            // unreadable pointers are applied but reported.
            if (victimBound)
            {
                IdentityMatch match = CompareNativeIdentity(f.Victim, instance, out long pf, out long pi);
                switch (match)
                {
                    // The frame stays unconsumed, so the victim it was bound to can still apply it
                    // later.
                    case IdentityMatch.Different:
                        return new ApplyResult(false, "victim-mismatch", limit, pf, pi,
                            victimBound: true, f.Armed);
                    // Both wrappers are non-null but a pointer was unreadable; the frame is
                    // applied anyway and the reason flags it.
                    case IdentityMatch.Unknown:
                        Apply(top, f.Multiplier, ref damage);
                        return new ApplyResult(true, "pointer-unavailable", limit, pf, pi,
                            victimBound: true, f.Armed);
                    default:
                        Apply(top, f.Multiplier, ref damage);
                        return new ApplyResult(true, null, limit, pf, pi, victimBound: true, f.Armed);
                }
            }

            // Limb scope (victim null): nearest frame + disjoint flag.
            Apply(top, f.Multiplier, ref damage);
            return new ApplyResult(true, null, limit, 0, SafePointer(instance), victimBound: false, f.Armed);
        }

        /// <summary>
        /// Marks the frame and all frames below it consumed, so one HP write uses up every
        /// enclosing scope. Example: frames [limb 0.5, receive 0.25] and damage 40 give 10; a
        /// second call at that depth reports already-consumed.
        /// </summary>
        private static void Apply(int top, float multiplier, ref float damage)
        {
            for (int i = top; i >= 0; i--)
                _consumed[i] = true;
            damage *= multiplier;
        }

        private static int Limit => _depth >= MaxDepth ? MaxDepth : _depth;

        private static void Push(Dam_PlayerDamageBase victim, bool armed, float multiplier)
        {
            if (_depth < MaxDepth)
            {
                if (_frames == null)
                    _frames = new Frame[MaxDepth];
                if (_consumed == null)
                    _consumed = new bool[MaxDepth];

                _frames[_depth] = new Frame(victim, armed, multiplier);
                // An unarmed top frame starts consumed, so it hides any armed frames beneath it
                // until it is popped.
                _consumed[_depth]  = !armed;
            }
            // The count rises even when nothing is stored, so the finalizer's RestoreDepth returns
            // to a matching value.
            _depth++;
        }

        private readonly struct Frame
        {
            public readonly Dam_PlayerDamageBase Victim;
            public readonly float Multiplier;
            public readonly bool  Armed;

            public Frame(Dam_PlayerDamageBase victim, bool armed, float multiplier)
            {
                Victim     = victim;
                Armed      = armed;
                Multiplier = armed ? multiplier : 0f;
            }
        }
    }
}
