/*
 * Searches a fixed list of ship-local spots for one where the soda machine fits against a wall,
 * and returns a world position and yaw. For each spot, rays go from a chest-height anchor toward
 * the wall across the machine's width. A ray is then dropped to the floor just in front of the
 * wall, and the resulting box is tested for overlap. The first clear spot wins. If every spot is
 * blocked, the first spot that had room and floor is used.
 */
using System.Linq;
using UnityEngine;

namespace DrinkableSoda
{
    // Places the machine against a wall in the ship interior. The machine's
    // own enabled colliders are switched off around the casts and restored
    // afterwards.
    internal static class MachinePlacement
    {
        private const int WallMask = (1 << 0) | (1 << 8) | (1 << 11);
        /// <summary>
        /// Same layers as WallMask plus layer 27, so layer 27 only counts when checking whether a
        /// spot is occupied, not when finding walls or floor.
        /// </summary>
        private const int BlockMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 27);

        /// <summary>
        /// x is the anchor's ship-local X; the sign of y picks the ship-local Z direction the wall
        /// is searched in.
        /// </summary>
        private static readonly Vector2[] Spots =
        {
            new Vector2(3.3f, 1f),
            new Vector2(3.3f, -1f),
            new Vector2(-0.8f, 1f),
        };

        private const float RoomMidZ = -6.67f;
        private const float ChestY = 1f;

        internal static bool TryFind(SodaMachine machine, out Vector3 placement, out float yaw)
        {
            placement = default;
            yaw = 0f;

            var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (ship == null)
                return false;

            // Only enabled colliders are collected, so colliders that were already off stay off
            // after the finally block.
            var own = machine.OwnColliders.Where(c => c.enabled).ToList();
            foreach (var c in own)
                c.enabled = false;

            try
            {
                var size = MachineModel.Size;

                bool firstFound = false;
                Vector3 first = default;
                float firstYaw = 0f;

                foreach (var spot in Spots)
                {
                    var dir = ship.TransformDirection(new Vector3(0f, 0f, spot.y)).normalized;
                    var side = ship.TransformDirection(Vector3.right).normalized;

                    var anchor = ship.TransformPoint(new Vector3(spot.x, ChestY, RoomMidZ));

                    // Nearest wall over the machine's footprint (centre plus both
                    // corners along the wall), not just its centre. No wall within
                    // reach means no room there.
                    var wall = float.MaxValue;
                    // Three points along the width at two heights give six rays, each reaching at
                    // most 6 m.
                    foreach (float along in new[] { -size.x * 0.5f, 0f, size.x * 0.5f })
                        foreach (float up in new[] { -0.5f, 0.6f })
                            if (Physics.Raycast(anchor + side * along + Vector3.up * up, dir,
                                    out var probe, 6f, WallMask, QueryTriggerInteraction.Ignore))
                                wall = Mathf.Min(wall, probe.distance);

                    // The wall must clear the depth plus 0.6 m; with a depth of 0.8 m, the wall
                    // must be at least 1.4 m away.
                    if (wall == float.MaxValue || wall < size.z + 0.6f)
                    {
                        Plugin.Log.LogInfo($"Soda Machine: spot {spot} has no room (wall at {wall:0.00} m).");
                        continue;
                    }

                    // The back edge lands 4 cm off the wall.
                    if (!Physics.Raycast(anchor + dir * (wall - 0.04f - size.z * 0.5f) + Vector3.up * 0.5f,
                            Vector3.down, out var ground, 3f, WallMask, QueryTriggerInteraction.Ignore))
                    {
                        // The down ray starts half a depth in from the back edge, so the machine's
                        // centre lands there.
                        continue;
                    }

                    // Lifting by half the height plus 2 cm rests the box's bottom just above the
                    // floor hit.
                    var pos = ground.point + Vector3.up * (size.y * 0.5f + 0.02f);
                    // Facing -dir turns the machine's back toward the wall.
                    var rot = Quaternion.LookRotation(-dir, Vector3.up).eulerAngles.y;

                    // This is recorded before the overlap check, so the fallback still has room
                    // and floor even if it is blocked.
                    if (!firstFound)
                    {
                        firstFound = true;
                        first = pos;
                        firstYaw = rot;
                    }

                    // The box is shrunk to 90% so resting against the wall or floor does not count
                    // as blocked.
                    if (Physics.CheckBox(pos, size * 0.5f * 0.9f, Quaternion.Euler(0f, rot, 0f),
                            BlockMask, QueryTriggerInteraction.Ignore))
                    {
                        Plugin.Log.LogInfo($"Soda Machine: spot {spot} is taken.");
                        continue;
                    }

                    placement = pos;
                    yaw = rot;
                    Plugin.Log.LogInfo($"Soda Machine: spot {spot} (ship {ship.InverseTransformPoint(pos)}), wall {wall:0.00} m away.");
                    return true;
                }

                if (firstFound)
                {
                    placement = first;
                    yaw = firstYaw;
                    Plugin.Log.LogInfo("Soda Machine: every spot looked taken, using the first one.");
                    return true;
                }

                return false;
            }
            finally
            {
                // The null check skips colliders destroyed during the search.
                foreach (var c in own)
                    if (c != null) c.enabled = true;
            }
        }
    }
}
