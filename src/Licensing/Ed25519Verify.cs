using System;
using System.Numerics;
using System.Security.Cryptography;

namespace LanreTia.Licensing
{
    /// <summary>Pure-managed Ed25519 signature VERIFY (RFC 8032). Verify-only - no signing. Small licence messages, so the simple big-integer route is plenty fast.</summary>
    public static class Ed25519Verify
    {
        static readonly BigInteger P, L, D, SqrtM1;
        static readonly BigInteger[] G;

        static Ed25519Verify()
        {
            P = BigInteger.Pow(2, 255) - 19;
            L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // The curve constant d is -121665/121666 taken mod P.
            D = Mod(-121665 * Inv(121666));
            // 2^((P-1)/4) is a square root of -1 mod P. RecoverX multiplies by it when the first
            // candidate root squares to -x2 instead of x2.
            SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
            BigInteger Gy = Mod(4 * Inv(5));
            // The base point has even x, so sign 0 is used. Gy is a valid y, so Value cannot be
            // null.
            BigInteger Gx = RecoverX(Gy, 0).Value;
            // Extended coordinates keep T = X*Y/Z. With Z = 1 this is X*Y.
            G = new[] { Gx, Gy, BigInteger.One, Mod(Gx * Gy) };
        }

        // Mod into [0, P) regardless of the operand's sign. NOTE: C# % keeps the sign of the DIVIDEND.
        static BigInteger Mod(BigInteger a)
        {
            BigInteger r = a % P;
            return r.Sign < 0 ? r + P : r;
        }
        /// <summary>
        /// This is Fermat inversion, a^(P-2). Inv(0) yields 0 rather than throwing.
        /// </summary>
        static BigInteger Inv(BigInteger a) { return BigInteger.ModPow(Mod(a), P - 2, P); }

        /// <summary>Interprets a little-endian byte slice as an unsigned integer. Prepends a zero byte so BigInteger never sees it as negative.</summary>
        static BigInteger FromLE(byte[] b, int off, int len)
        {
            byte[] buf = new byte[len + 1];
            Array.Copy(b, off, buf, 0, len);
            // BigInteger's byte[] constructor takes a little-endian two's-complement signed integer.
            return new BigInteger(buf);
        }

        // Extended twisted Edwards arithmetic in projective coordinates.
        static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger B = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger C = Mod(2 * p[3] * q[3] * D);
            BigInteger Dd = Mod(2 * p[2] * q[2]);
            BigInteger E = B - A, F = Dd - C, H = Dd + C, Gej = B + A;
            // The formula is complete, so it also doubles (p == q). Mul relies on that for Add(p,
            // p).
            return new[] { Mod(E * F), Mod(H * Gej), Mod(F * H), Mod(E * Gej) };
        }
        static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // Starts from the identity (0, 1, 1, 0), so s = 0 returns the identity. Bits of s are
            // consumed from the lowest upward.
            BigInteger[] q = { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            while (s > 0) { if (!s.IsEven) q = Add(q, p); p = Add(p, p); s >>= 1; }
            return q;
        }
        static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // Compares X/Z and Y/Z by cross-multiplying, so no inversion is needed.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        /// <summary>RFC 8032 x-coordinate recovery. Returns null when no valid x exists.</summary>
        static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return null;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            // x = 0 has no negative form, so sign bit 1 is rejected.
            if (x2.IsZero) return sign == 0 ? (BigInteger?)BigInteger.Zero : null;
            // Because P ≡ 5 (mod 8), x2^((P+3)/8) is a root of x2 or of -x2.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return null;
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>Decompresses a 32-byte compressed Edwards point into an extended-projective {X,Y,Z,T} tuple, or null if the encoding is invalid (i.e. y >= P or x² is a non-square).</summary>
        static BigInteger[] Decompress(byte[] s, int off)
        {
            // Copy the 32-byte slice we're decoding - the MSB is the x-sign bit which must be cleared before FromLE.
            byte[] enc = new byte[32];
            Array.Copy(s, off, enc, 0, 32);
            // Bit 255 carries the parity of x, not part of y.
            int sign = enc[31] >> 7;
            enc[31] &= 0x7F;
            BigInteger y = FromLE(enc, 0, 32);
            BigInteger? x0 = RecoverX(y, sign);
            if (x0 == null) return null;
            BigInteger x = x0.Value;
            return new[] { x, y, BigInteger.One, Mod(x * y) };
        }

        /// <summary>Verify an Ed25519 signature. <paramref name="pub"/> is the 32-byte compressed public key. Returns true only if the signature is valid. Any exception or malformed input returns false (don't leak why).</summary>
        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            try
            {
                if (pub == null || sig == null || pub.Length != 32 || sig.Length != 64) return false;
                BigInteger[] A = Decompress(pub, 0);
                if (A == null) return false;
                BigInteger[] R = Decompress(sig, 0);
                if (R == null) return false;
                BigInteger s = FromLE(sig, 32, 32);
                if (s >= L) return false;                     // Reject non-canonical scalars (mitigates malleability)
                byte[] h; BigInteger hl;
                using (SHA512 sha = SHA512.Create())
                {
                    // A null msg throws here, and the catch turns that into false.
                    byte[] input = new byte[64 + msg.Length];
                    Array.Copy(sig, 0, input, 0, 32);         // R
                    Array.Copy(pub, 0, input, 32, 32);        // A
                    Array.Copy(msg, 0, input, 64, msg.Length);// M
                    h = sha.ComputeHash(input);
                }
                // The 64-byte digest is read as a little-endian integer, then reduced mod L.
                hl = FromLE(h, 0, 64);
                BigInteger k = hl % L;
                BigInteger[] lhs = Mul(s, G);                 // s·B
                BigInteger[] rhs = Add(R, Mul(k, A));         // R + k·A
                // Cofactorless check: s·B must equal R + k·A.
                return Equal(lhs, rhs);
            }
            catch { return false; }
        }
    }
}
