/*
 * Picks a resting point and yaw for a vending machine on the ship. For each candidate wall spot,
 * rays find the nearest wall, a downward ray finds the floor, and a box check tests whether the
 * space is free. TryFind only works when StartOfRound.Instance and its elevatorTransform exist.
 * The machine's enabled colliders stay off for the whole search and are turned back on in the
 * finally block, even if a check throws.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drinkable
{
    // Work out where a new machine can go on the ship.
    //
    // We look at each of the free wall spots in turn and use the first one that nothing else is sitting on.
    //
    // Think of the ship like a box on the ground: "up" is always world up, so we only have to turn around
    // the upright axis.
    internal static class MachinePlacement
    {
        /// <summary>
        /// Layer mask for the wall rays and the floor ray.
        /// </summary>
        private const int WallMask = 2305;
        /// <summary>
        /// Layer mask for the box check that decides whether a spot is taken.
        /// </summary>
        private const int BlockMask = 134220033;

        // The middle of the free wall, along the floor, in the ship's own terms.
        private const float RoomMidZ = -6.67f;

        // How high the rays start, in the ship's own terms.
        private const float ChestY = 1f;

        // As (left-right, which way the wall lies) in the ship's own terms. The first spot that fits is used.
        private static readonly Vector2[] Spots =
        {
            new Vector2(3.3f, 1.0f),
            new Vector2(3.3f, -1.0f),
            new Vector2(-0.8f, 1.0f)
        };

        /// <summary>
        /// On true, placement is the machine's centre and yaw is in degrees about world up. On
        /// false, both stay zero.
        /// </summary>
        internal static bool TryFind(VendingMachine machine, out Vector3 placement, out float yaw)
        {
            placement = Vector3.zero;
            yaw = 0f;

            StartOfRound round = StartOfRound.Instance;
            Transform ship = round != null ? round.elevatorTransform : null;
            if (ship == null)
            {
                return false;
            }

            // The machine's own colliders are switched off while we look for a space, so they are neither
            // taken for a wall nor said to block a spot.
            List<Collider> switched = machine.OwnColliders.Where(c => c.enabled).ToList();
            // Only colliders that were enabled are recorded, so the finally block turns back on
            // exactly these and leaves the others off.
            foreach (Collider it in switched)
            {
                it.enabled = false;
            }

            try
            {
                Vector3 size = MachineModel.Size;
                bool anyRoom = false;
                Vector3 fallback = Vector3.zero;
                float fallbackYaw = 0f;

                foreach (Vector2 spot in Spots)
                {
                    // The way out of the back of the machine, and along it to the side, in world terms.
                    Vector3 outward = ship.TransformDirection(new Vector3(0f, 0f, spot.y)).normalized;
                    Vector3 along = ship.TransformDirection(Vector3.right).normalized;

                    Vector3 rayOrigin = ship.TransformPoint(new Vector3(spot.x, ChestY, RoomMidZ));

                    // The closest wall across the machine's width, at two heights.
                    float depth = float.MaxValue;
                    // Rays start at the left edge, middle and right edge, each at two heights,
                    // giving six rays of up to 6 m. The nearest hit wins, so a wall that juts in
                    // at one edge still limits the depth. Another machine's body (on the Room
                    // layer too) is no wall to stand against: it leaves no room at this spot.
                    foreach (float side in new[] { -size.x * 0.5f, 0f, size.x * 0.5f })
                    {
                        foreach (float above in new[] { -0.5f, 0.6f })
                        {
                            if (Physics.Raycast(rayOrigin + along * side + Vector3.up * above, outward, out RaycastHit hit, 6f, WallMask, QueryTriggerInteraction.Ignore))
                            {
                                depth = Mathf.Min(depth, hit.collider.GetComponentInParent<VendingMachine>() != null ? 0f : hit.distance);
                            }
                        }
                    }

                    // A spot with no hit at all is rejected too. Otherwise the wall must be at
                    // least the machine's depth plus 0.6 m away; for example, size.z 1.0 needs 1.6
                    // m.
                    if (depth == float.MaxValue || depth < size.z + 0.6f)
                    {
                        Plugin.Log.LogInfo($"{machine.Kind.Name}: spot {spot} has no room (wall at {depth:0.00} m).");
                        continue;
                    }

                    // The machine goes with its back just off that wall, and stands on whatever is there.
                    if (!Physics.Raycast(rayOrigin + outward * (depth - 0.04f - size.z * 0.5f) + Vector3.up * 0.5f, Vector3.down, out RaycastHit floor, 3f, WallMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // The floor ray above started at the machine's centre: with depth 2.0 and
                    // size.z 1.0, that is 2.0 - 0.04 - 0.5 = 1.46 m out, leaving the back 4 cm off
                    // the wall. The centre is then raised half the height plus 2 cm above the
                    // floor hit.
                    Vector3 position = floor.point + Vector3.up * (size.y * 0.5f + 0.02f);
                    // The machine faces back into the room, the opposite way to outward.
                    float facing = Quaternion.LookRotation(-outward, Vector3.up).eulerAngles.y;

                    // The fallback is recorded before the box check, so the first spot with room
                    // and floor is kept even if it turns out to be blocked.
                    if (!anyRoom)
                    {
                        anyRoom = true;
                        fallback = position;
                        fallbackYaw = facing;
                    }

                    // The box is shrunk to 90% of the half-size and turned to the facing, so
                    // things that only touch its edges don't count as blocking.
                    if (Physics.CheckBox(position, size * 0.5f * 0.9f, Quaternion.Euler(0f, facing, 0f), BlockMask, QueryTriggerInteraction.Ignore))
                    {
                        Plugin.Log.LogInfo($"{machine.Kind.Name}: spot {spot} is taken.");
                        continue;
                    }

                    placement = position;
                    yaw = facing;
                    // The position is logged back in the ship's own terms.
                    Plugin.Log.LogInfo($"{machine.Kind.Name}: spot {spot} (ship {round.elevatorTransform.InverseTransformPoint(position)}), wall {depth:0.00} m away.");
                    return true;
                }

                if (anyRoom)
                {
                    // Every spot looked taken. Put it somewhere rather than not at all.
                    placement = fallback;
                    yaw = fallbackYaw;
                    Plugin.Log.LogInfo($"{machine.Kind.Name}: every spot looked taken, using the first one.");
                    return true;
                }

                // No spot had room or a floor under it.
                return false;
            }
            finally
            {
                foreach (Collider c in switched)
                {
                    // A collider destroyed during the search compares equal to null in Unity, so
                    // it is skipped.
                    if (c != null)
                    {
                        c.enabled = true;
                    }
                }
            }
        }
    }
}
