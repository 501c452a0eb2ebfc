/*
 * Implements Ed25519 key derivation, signing and verification with BigInteger arithmetic modulo
 * the field prime. Points are four-element extended-coordinate arrays (X, Y, Z, T). Add and Mul
 * build scalar multiples, Encode and Decode convert points to and from 32-byte form, and HashInt
 * turns SHA-512 digests into integers. Sign and PublicKey derive A the same way, so a key from
 * PublicKey verifies Sign's output.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace BazaarCombatSpeedLicensing
{
    // Minimal RFC 8032 Ed25519 (extended twisted-Edwards), arbitrary-precision BigInteger.
    public static class Ed25519
    {
        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// Static field initializers run in textual order before the static constructor, so D and
        /// SqrtM1 are ready when it calls RecoverX.
        /// </summary>
        static readonly BigInteger D = Mod(new BigInteger(-121665) * Inv(121666));
        /// <summary>
        /// This value squares to -1 mod P; RecoverX uses it to correct the candidate root.
        /// </summary>
        static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);
        static readonly BigInteger[] B;

        static Ed25519()
        {
            // The base point has y = 4/5 and even x (sign 0); T is x*y because Z is 1.
            BigInteger by = Mod(4 * Inv(5));
            BigInteger bx = RecoverX(by, 0).Value;
            B = new BigInteger[] { bx, by, 1, Mod(bx * by) };
        }

        /// <summary>
        /// C# % keeps the dividend's sign (-3 % P is -3), so adding P brings the result into [0,
        /// P).
        /// </summary>
        static BigInteger Mod(BigInteger a) { BigInteger r = a % P; return r.Sign < 0 ? r + P : r; }
        static BigInteger ModL(BigInteger a) { BigInteger r = a % L; return r.Sign < 0 ? r + L : r; }
        static BigInteger Inv(BigInteger x)
        {
            BigInteger xx = Mod(x);
            // Inverse by Fermat's little theorem; a zero input gives zero rather than an error.
            return BigInteger.ModPow(xx, P - 2, P);
        }

        static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return null;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            // A zero x has no odd counterpart, so sign 1 cannot be honoured.
            if (x2.IsZero) return (sign == 0) ? BigInteger.Zero : (BigInteger?)null;
            // Since P is 5 mod 8, this power is a square root of either x2 or -x2; the -x2 case is
            // fixed by multiplying by SqrtM1.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return null;
            // P is odd, so P - x has the opposite low bit.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>
        /// These extended-coordinate formulas also work when p and q are the same point, so Mul
        /// uses Add for doubling too.
        /// </summary>
        static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            BigInteger A = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger B1 = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger C = Mod(2 * p[3] * q[3] * D);
            BigInteger E = Mod(2 * p[2] * q[2]);
            BigInteger F = B1 - A, G = E - C, H = E + C, I = B1 + A;
            return new BigInteger[] { Mod(F * G), Mod(H * I), Mod(G * H), Mod(F * I) };
        }

        static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            // Starts at the neutral point and doubles and adds from the low bit: s = 5 (binary
            // 101) sums p and 4p.
            BigInteger[] q = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            while (s > 0)
            {
                if (!s.IsEven) q = Add(q, p);
                p = Add(p, p);
                s = s >> 1;
            }
            return q;
        }

        static bool Equal(BigInteger[] p, BigInteger[] q)
        {
            // Compares affine x and y by cross-multiplying with Z, avoiding inversions.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        static BigInteger FromLE(byte[] b, int off, int len)
        {
            // The extra zero byte keeps a set top bit from reading as negative.
            byte[] t = new byte[len + 1];
            Array.Copy(b, off, t, 0, len);
            return new BigInteger(t); // sign bit padded high zero => non-negative
        }
        static byte[] ToLE32(BigInteger n)
        {
            byte[] outp = new byte[32];
            byte[] bytes = n.ToByteArray();
            // Inputs are below P or L, so 32 bytes hold them; a trailing sign byte from
            // ToByteArray is dropped.
            Array.Copy(bytes, outp, Math.Min(32, bytes.Length));
            return outp;
        }

        static byte[] Encode(BigInteger[] p)
        {
            BigInteger zinv = Inv(p[2]);
            BigInteger x = Mod(p[0] * zinv);
            BigInteger y = Mod(p[1] * zinv);
            byte[] outp = ToLE32(y);
            // y is below 2^255, so the top bit is free to carry x's parity.
            outp[31] |= (byte)((x & 1) << 7);
            return outp;
        }

        static BigInteger[] Decode(byte[] b, int off)
        {
            byte[] s = new byte[32];
            Array.Copy(b, off, s, 0, 32);
            int sign = (s[31] >> 7);
            s[31] &= 127;
            BigInteger y = FromLE(s, 0, 32);
            BigInteger? x = RecoverX(y, sign);
            if (x == null) return null;
            return new BigInteger[] { x.Value, y, BigInteger.One, Mod(x.Value * y) };
        }

        static BigInteger HashInt(params byte[][] parts)
        {
            using (SHA512 sha = SHA512.Create())
            {
                foreach (byte[] p in parts) sha.TransformBlock(p, 0, p.Length, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return FromLE(sha.Hash, 0, 64);
            }
        }

        static BigInteger SecretScalar(byte[] seed, out byte[] prefix)
        {
            byte[] h;
            using (SHA512 sha = SHA512.Create()) h = sha.ComputeHash(seed);
            // Clamp the scalar: clear the low three bits and bit 255, set bit 254; the digest's
            // upper half becomes the nonce prefix.
            h[0] &= 248; h[31] &= 127; h[31] |= 64;
            prefix = new byte[32];
            Array.Copy(h, 32, prefix, 0, 32);
            return FromLE(h, 0, 32);
        }

        public static byte[] PublicKey(byte[] seed)
        {
            byte[] prefix;
            BigInteger a = SecretScalar(seed, out prefix);
            return Encode(Mul(a, B));
        }

        public static byte[] Sign(byte[] seed, byte[] msg)
        {
            byte[] prefix;
            BigInteger a = SecretScalar(seed, out prefix);
            byte[] A = Encode(Mul(a, B));
            // The nonce depends only on prefix and message, so signing the same message twice
            // gives the same signature.
            BigInteger r = ModL(HashInt(prefix, msg));
            byte[] R = Encode(Mul(r, B));
            BigInteger h = ModL(HashInt(R, A, msg));
            byte[] S = ToLE32(ModL(r + h * a));
            byte[] sig = new byte[64];
            Array.Copy(R, 0, sig, 0, 32);
            Array.Copy(S, 0, sig, 32, 32);
            return sig;
        }

        public static bool Verify(byte[] pub, byte[] msg, byte[] sig)
        {
            if (pub == null || pub.Length != 32 || sig == null || sig.Length != 64) return false;
            BigInteger[] A = Decode(pub, 0);
            BigInteger[] R = Decode(sig, 0);
            if (A == null || R == null) return false;
            BigInteger s = FromLE(sig, 32, 32);
            // Scalars at or above the group order L are rejected.
            if (s >= L) return false;
            byte[] Rb = new byte[32]; Array.Copy(sig, Rb, 32);
            BigInteger h = ModL(HashInt(Rb, pub, msg));
            BigInteger[] lhs = Mul(s, B);
            BigInteger[] rhs = Add(R, Mul(h, A));
            // Valid when s*B equals R + h*A.
            return Equal(lhs, rhs);
        }
    }
}
