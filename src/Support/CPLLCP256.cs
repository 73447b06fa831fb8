/*
 * Implements elliptic-curve key generation, signing and verification over the curve set by the
 * static parameters, with all arithmetic done in System.Numerics BigInteger. A key pair is built
 * from a private scalar by multiplying the base point by it, and the affine public coordinates are
 * kept as 32-byte big-endian arrays. Points pass between the private helpers as three-element
 * Jacobian arrays [X, Y, Z], where Z = 0 marks the point at infinity, and are converted to affine
 * only when a coordinate is needed. sign and verify hash the data with SHA-256 and exchange
 * signatures as 64 raw bytes, r then s, each 32 bytes big-endian.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace SOLNOTEC.Support {
    /// <summary>
    /// A complete managed P-256 (secp256r1) key pair: generation, ECDSA over SHA-256 (DER-free,
    /// raw r||s), and verification.
    /// </summary>
    public class CPLLCP256 {
        /// <summary>
        /// The private scalar, kept in 1..N-1 both when generated by scalar() and when loaded by
        /// fromPrivate.
        /// </summary>
        private BigInteger d;
        private byte[] xBytes;
        private byte[] yBytes;

        /// <summary>
        /// Derives the public point k·G, and affine turns its Jacobian form into plain coordinates
        /// so that X and Y hold 32-byte values padded by unsigned.
        /// </summary>
        private CPLLCP256(BigInteger k) {
            d = k;
            var q = affine(mul(k, new[] { Gx, Gy, BigInteger.One }));
            X(unsigned(q[0]));
            Y(unsigned(q[1]));
        }

        /// <summary>
        /// Curve parameters read from big-endian hex. P is the modulus for every coordinate
        /// operation, and N is the modulus for scalars, r and s.
        /// </summary>
        private static readonly BigInteger P = fromHex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
        /// <summary>
        /// A is P - 3, which is the coefficient -3 reduced mod P. dbl uses it in its slope term and
        /// onCurve uses it in the curve equation.
        /// </summary>
        private static readonly BigInteger A = P - 3;
        private static readonly BigInteger B = fromHex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
        private static readonly BigInteger N = fromHex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
        private static readonly BigInteger Gx = fromHex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
        private static readonly BigInteger Gy = fromHex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

        /// <summary>The 32-byte big-endian X coordinate of the public key.</summary>
        public byte[] x {
            get { return xBytes; }
        }

        private void X(byte[] value) {
            xBytes = value;
        }

        /// <summary>The 32-byte big-endian Y coordinate of the public key.</summary>
        public byte[] y {
            get { return yBytes; }
        }

        private void Y(byte[] value) {
            yBytes = value;
        }

        /// <summary>The private scalar, base64url-encoded (no padding).</summary>
        public string privateKey => base64Url(unsigned(d));

        /// <summary>Generates a new key pair.</summary>
        public static CPLLCP256 create() {
            return new CPLLCP256(scalar());
        }

        /// <summary>Rebuilds a key pair from a stored base64url private scalar, or null if invalid.</summary>
        public static CPLLCP256 fromPrivate(string d) {
            try {
                var raw = fromBase64Url(d);
                if (raw == null || raw.Length != 32) {
                    return null;
                }

                var k = fromBytes(raw);
                if (k.IsZero || k >= N) {
                    return null;
                }
                return new CPLLCP256(k);
            }
            catch {
                return null;
            }
        }

        /// <summary>Signs data with SHA-256 + ECDSA, returning raw r||s (64 bytes).</summary>
        public byte[] sign(byte[] data) {
            var z = digest(data);

            BigInteger k, r, s;
            // Each pass draws a fresh random nonce k. A pass with r = 0 or s = 0 is discarded and
            // retried, because either value would give an unusable signature.
            while (true) {
                k = scalar();
                var kg = affine(mul(k, new[] { Gx, Gy, BigInteger.One }))[0];
                r = mod(kg, N);
                if (r.IsZero) {
                    continue;
                }

                // s = k⁻¹·(z + r·d) mod N. The digest z is not reduced first, but the final mod N
                // brings the whole expression into range.
                s = mod(inv(k, N) * (z + r * d), N);
                if (!s.IsZero) {
                    break;
                }
            }

            // unsigned left-pads r and s to 32 bytes, so the output is 64 bytes even when either
            // value has leading zero bytes.
            var raw = new byte[64];
            Buffer.BlockCopy(unsigned(r), 0, raw, 0, 32);
            Buffer.BlockCopy(unsigned(s), 0, raw, 32, 32);
            return raw;
        }

        /// <summary>Verifies a raw r||s signature with SHA-256 + ECDSA.</summary>
        public static bool verify(byte[] x, byte[] y, byte[] data, byte[] signature) {
            try {
                if (x == null || y == null || signature == null || signature.Length != 64) {
                    return false;
                }

                var r = fromBytes(slice(signature, 0));
                var s = fromBytes(slice(signature, 32));
                // r and s outside 1..N-1 are rejected before any point arithmetic is done.
                if (r.IsZero || s.IsZero || r >= N || s >= N) {
                    return false;
                }

                var qx = fromBytes(x);
                var qy = fromBytes(y);
                // Rejects coordinates outside 0..P-1 and points that do not satisfy the curve
                // equation before they reach mul.
                if (!onCurve(qx, qy)) {
                    return false;
                }

                // With w = s⁻¹, the code computes u1·G + u2·Q. The signature holds when the x of
                // that sum, reduced mod N, equals r.
                var w = inv(s, N);
                var u1 = mod(digest(data) * w, N);
                var u2 = mod(r * w, N);

                var point = add(mul(u1, new[] { Gx, Gy, BigInteger.One }), mul(u2, new[] { qx, qy, BigInteger.One }));
                // Z = 0 means the sum is the point at infinity, which has no affine x, so no r can
                // match.
                if (point[2].IsZero) {
                    return false;
                }

                return mod(affine(point)[0], N) == r;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Jacobian doubling that uses the a = -3 coefficient through A. Infinity input, or Y = 0
        /// where the tangent is vertical, returns infinity {1, 1, 0}.
        /// </summary>
        private static BigInteger[] dbl(BigInteger[] point) {
            if (point[2].IsZero || point[1].IsZero) {
                return new[] { BigInteger.One, BigInteger.One, BigInteger.Zero };
            }

            var y2 = mod(point[1] * point[1], P);
            var s = mod(4 * point[0] * y2, P);
            var z2 = mod(point[2] * point[2], P);
            var m = mod(3 * point[0] * point[0] + A * z2 * z2, P);

            var nx = mod(m * m - 2 * s, P);
            var ny = mod(m * (s - nx) - 8 * y2 * y2, P);
            var nz = mod(2 * point[1] * point[2], P);

            return new[] { nx, ny, nz };
        }

        /// <summary>
        /// Jacobian addition. When either operand is infinity (Z = 0), the other operand is
        /// returned unchanged.
        /// </summary>
        private static BigInteger[] add(BigInteger[] p, BigInteger[] q) {
            if (p[2].IsZero) {
                return q;
            }
            if (q[2].IsZero) {
                return p;
            }

            var z1 = mod(p[2] * p[2], P);
            var z2 = mod(q[2] * q[2], P);

            var u1 = mod(p[0] * z2, P);
            var u2 = mod(q[0] * z1, P);
            var sum2 = mod(q[1] * z1 * p[2], P);
            var sum1 = mod(p[1] * z2 * q[2], P);

            // Equal scaled X means both points have the same affine x. Differing Y means Q = -P,
            // so the sum is infinity. Equal Y means P = Q, which the general formula cannot
            // handle, so doubling is used instead.
            if (u1 == u2) {
                if (sum1 != sum2) {
                    return new[] { BigInteger.One, BigInteger.One, BigInteger.Zero };
                }
                return dbl(p);
            }

            var h = mod(u2 - u1, P);
            var r = mod(sum2 - sum1, P);

            var h2 = mod(h * h, P);
            var h3 = mod(h2 * h, P);
            var nx = mod(r * r - h3 - 2 * u1 * h2, P);
            var ny = mod(r * (u1 * h2 - nx) - sum1 * h3, P);
            var nz = mod(h * p[2] * q[2], P);

            return new[] { nx, ny, nz };
        }

        private static bool onCurve(BigInteger qx, BigInteger qy) {
            if (qx.Sign < 0 || qy.Sign < 0 || qx >= P || qy >= P) {
                return false;
            }
            // Checks y² = x³ + A·x + B mod P.
            return mod(qy * qy - (qx * qx * qx + A * qx + B), P).IsZero;
        }

        /// <summary>
        /// Montgomery ladder over exactly 256 bits of k, most significant bit first. Slot 0 starts
        /// at infinity and slot 1 at the point, and each step keeps slot1 = slot0 + point. Example,
        /// k = 2: the leading zero bits leave (O, P); bit 1 gives (P, 2P); the final bit 0 gives
        /// (2P, 3P), so the result is 2P.
        /// </summary>
        private static BigInteger[] mul(BigInteger k, BigInteger[] point) {
            var ladder = new[] { new[] { BigInteger.One, BigInteger.One, BigInteger.Zero }, point };
            var scalar = unsigned(k);
            for (var i = 0; i < 256; i++) {
                // Reads bit i from the 32-byte big-endian form of k produced by unsigned.
                var bit = (scalar[i / 8] >> (7 - (i % 8))) & 1;
                // Each step performs one add and one double whatever the bit is; the bit only
                // decides which slot receives which result.
                ladder[1 - bit] = add(ladder[0], ladder[1]);
                ladder[bit] = dbl(ladder[bit]);
            }
            return ladder[0];
        }

        private static BigInteger[] affine(BigInteger[] point) {
            // Affine x = X/Z² and y = Y/Z³. For Z = 0, inv returns 0, so both coordinates come out
            // 0.
            var zInverse = inv(point[2], P);
            var z2 = mod(zInverse * zInverse, P);
            return new[] { mod(point[0] * z2, P), mod(point[1] * z2 * zInverse, P) };
        }

        private static BigInteger mod(BigInteger value, BigInteger modulus) {
            // C# % keeps the sign of the dividend, so negative intermediate values such as m² - 2s
            // are shifted into 0..modulus-1.
            var result = value % modulus;
            return result.Sign < 0 ? result + modulus : result;
        }

        private static BigInteger inv(BigInteger value, BigInteger modulus) {
            // Fermat inversion, value^(m-2) mod m, which is correct only for a prime modulus. It
            // is used with both P and N.
            return BigInteger.ModPow(mod(value, modulus), modulus - 2, modulus);
        }

        private static BigInteger digest(byte[] data) {
            using (var sha = SHA256.Create()) {
                // A null input is hashed as an empty array. The 32-byte digest becomes a
                // non-negative integer.
                return fromBytes(sha.ComputeHash(data ?? new byte[0]));
            }
        }

        private static BigInteger scalar() {
            // 40 random bytes reduced mod N-1, plus 1, give a scalar in 1..N-1. The 64 bits beyond
            // the 256-bit order keep the bias from the reduction small.
            var bytes = new byte[40];
            using (var random = new RNGCryptoServiceProvider()) {
                random.GetBytes(bytes);
            }
            return mod(fromBytes(bytes), N - 1) + 1;
        }

        /// <summary>
        /// Two hex digits per byte, in big-endian order. An odd trailing digit is dropped by Length
        /// / 2.
        /// </summary>
        private static BigInteger fromHex(string value) {
            var bytes = new byte[value.Length / 2];
            for (var i = 0; i < bytes.Length; i++) {
                bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }
            return fromBytes(bytes);
        }

        private static BigInteger fromBytes(byte[] bytes) {
            // BigInteger reads little-endian two's complement, so the bytes are reversed and a
            // zero byte is appended to force a non-negative value. For example, {0x80} becomes
            // {0x80, 0x00}, which is 128 rather than -128.
            var padded = new byte[bytes.Length + 1];
            for (var i = 0; i < bytes.Length; i++) {
                padded[i] = bytes[bytes.Length - 1 - i];
            }
            return new BigInteger(padded);
        }

        private static byte[] unsigned(BigInteger value) {
            // ToByteArray is little-endian and may add a 0x00 sign byte. Copying at most the 32
            // low bytes into reversed positions drops that byte and zero-pads short values on the
            // left.
            var raw = value.ToByteArray();
            var bytes = new byte[32];
            for (var i = 0; i < 32 && i < raw.Length; i++) {
                bytes[31 - i] = raw[i];
            }
            return bytes;
        }

        private static byte[] slice(byte[] bytes, int offset) {
            var result = new byte[32];
            // Throws if fewer than 32 bytes follow offset. verify checks for a length of 64 before
            // calling it.
            Buffer.BlockCopy(bytes, offset, result, 0, 32);
            return result;
        }

        /// <summary>Base64url encodes (RFC 7515, unpadded).</summary>
        public static string base64Url(byte[] bytes) {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Base64url decodes (RFC 7515, unpadded), or returns null if invalid.</summary>
        public static byte[] fromBase64Url(string s) {
            if (string.IsNullOrEmpty(s)) {
                return null;
            }

            // Restores the standard alphabet and the padding. A length remainder of 1 is left
            // alone, so FromBase64String throws, and fromPrivate catches that.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) {
                case 2: { s += "=="; break; }
                case 3: { s += "="; break; }
            }

            return Convert.FromBase64String(s);
        }
    }
}
