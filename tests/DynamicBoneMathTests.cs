/*
 * Checks two math helpers against hand-worked cases. FromToRotation must turn one direction onto
 * another, including opposite, parallel and zero inputs. Collide must move a particle position
 * relative to a sphere or capsule collider. Results are compared within a distance tolerance,
 * except the zero-vector case, which expects the identity quaternion exactly.
 */
using Unity.Mathematics;
using Xunit;

namespace DynamicBoneBurst.Tests
{
    public sealed class DynamicBoneMathTests
    {
        /// <summary>
        /// Each row gives the from vector and then the to vector. The lengths differ, as in 2
        /// against 3, because only directions are compared.
        /// </summary>
        [Theory]
        [InlineData(1f, 0f, 0f, 0f, 1f, 0f)]
        [InlineData(2f, 0f, 0f, 0f, 0f, 3f)]
        [InlineData(1f, 1f, 0f, 0f, -1f, 1f)]
        // Opposite vectors: along X the axis comes from crossing with Y instead.
        [InlineData(1f, 0f, 0f, -1f, 0f, 0f)]
        [InlineData(0f, 1f, 0f, 0f, -1f, 0f)]
        // Parallel vectors answer identity.
        [InlineData(0f, 0f, 1f, 0f, 0f, 5f)]
        public void FromToRotation_turns_the_first_direction_onto_the_second(float ax, float ay, float az, float bx, float by, float bz)
        {
            var from = new float3(ax, ay, az);
            var to = new float3(bx, by, bz);

            // The normalized from is rotated and then compared with the normalized to, so neither
            // vector's length affects the check.
            float3 turned = math.mul(DynamicBoneMath.FromToRotation(from, to), math.normalize(from));

            AssertNear(math.normalize(to), turned);
        }

        [Fact]
        public void FromToRotation_of_a_zero_vector_is_identity()
        {
            // This is an exact comparison, so a zero vector on either side must yield the identity
            // quaternion itself, not a near match.
            Assert.Equal(quaternion.identity.value, DynamicBoneMath.FromToRotation(float3.zero, new float3(1f, 0f, 0f)).value);
            Assert.Equal(quaternion.identity.value, DynamicBoneMath.FromToRotation(new float3(1f, 0f, 0f), float3.zero).value);
        }

        /// <summary>
        /// The columns are the capsule flag, the bound flag, the start position and the expected
        /// position. With bound 0, an overlapping particle ends at radius plus particle radius, so
        /// 0.5 goes to 1.1. With bound 1, a particle outside ends at radius minus particle radius,
        /// so 2 goes to 0.9. A particle exactly at the centre stays put. Beyond the capsule's ends
        /// the same sums apply along the axis, so y 2.5 goes to 2 + 1.1 = 3.1.
        /// </summary>
        [Theory]
        // Sphere of radius 1 at the origin, particle radius 0.1.
        [InlineData(0, 0, 0.5f, 0f, 0f, 1.1f, 0f, 0f)]
        [InlineData(0, 0, 2f, 0f, 0f, 2f, 0f, 0f)]
        [InlineData(0, 0, 0f, 0f, 0f, 0f, 0f, 0f)]
        [InlineData(0, 1, 2f, 0f, 0f, 0.9f, 0f, 0f)]
        [InlineData(0, 1, 0.5f, 0f, 0f, 0.5f, 0f, 0f)]
        // Capsule from (0,0,0) to (0,2,0), radius 1: sideways along the segment, else from the
        // nearer end.
        [InlineData(1, 0, 0.2f, 1f, 0f, 1.1f, 1f, 0f)]
        [InlineData(1, 0, 0f, -0.5f, 0f, 0f, -1.1f, 0f)]
        [InlineData(1, 0, 0f, 2.5f, 0f, 0f, 3.1f, 0f)]
        [InlineData(1, 0, 2f, 1f, 0f, 2f, 1f, 0f)]
        [InlineData(1, 1, 2f, 1f, 0f, 0.9f, 1f, 0f)]
        [InlineData(1, 1, 0f, -2f, 0f, 0f, -0.9f, 0f)]
        [InlineData(1, 1, 0f, 4f, 0f, 0f, 2.9f, 0f)]
        [InlineData(1, 1, 0.5f, 1f, 0f, 0.5f, 1f, 0f)]
        public void Collide_pushes_out_of_or_keeps_inside_spheres_and_capsules(byte isCapsule, byte bound, float px, float py, float pz, float ex, float ey, float ez)
        {
            var collider = new ColliderWorldData
            {
                WorldP0 = float3.zero,
                WorldP1 = new float3(0f, 2f, 0f),
                WorldRadius = 1f,
                IsCapsule = isCapsule,
                Bound = bound,
                IsActive = 1,
            };
            var position = new float3(px, py, pz);

            DynamicBoneMath.Collide(collider, ref position, 0.1f);

            AssertNear(new float3(ex, ey, ez), position);
        }

        private static void AssertNear(float3 expected, float3 actual)
        {
            // This passes when the two points lie within 1e-4 of each other.
            Assert.True(math.length(expected - actual) < 1e-4f, $"expected {expected}, got {actual}");
        }
    }
}
