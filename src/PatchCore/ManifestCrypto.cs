using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace PatchCore
{
    /// <summary>
    /// 매니페스트 서명 확인. ECDSA P-256 + SHA-256, 서명은 r‖s 64바이트, 공개키는 X‖Y 64바이트 (둘 다 base64).
    /// </summary>
    public static class ManifestVerifier
    {
        /// <summary>플랫폼 ECDsa 가 실패했을 때 알릴 곳 (null 가능).</summary>
        public static Action<string> Log;
        /// <summary>시험용: 플랫폼 ECDsa 가 실패한 것처럼 관리 코드 경로로 간다.</summary>
        public static bool SimulateEcdsaFailure;

        /// <summary>맞으면 true. base64·길이·키가 잘못되면 예외 없이 false.</summary>
        public static bool Verify(byte[] data, string signatureBase64, string publicKeyBase64)
        {
            byte[] sig, pub;
            try
            {
                sig = Convert.FromBase64String(signatureBase64 ?? "");
                pub = Convert.FromBase64String(publicKeyBase64 ?? "");
            }
            catch (FormatException) { return false; }
            if (data == null || sig.Length != 64 || pub.Length != 64) return false;
            try
            {
                if (SimulateEcdsaFailure) throw new CryptographicException("SimulateEcdsaFailure");
                return PlatformVerify(data, sig, pub);
            }
            catch (Exception ex)
            {
                // Mono 에서는 ECDsa 가 없다 — 관리 코드로 확인한다.
                var log = Log;
                if (log != null) log("ECDsa failed, 관리 코드로 확인: " + ex.GetType().Name + ": " + ex.Message);
            }
            return P256.Verify(data, sig, pub);
        }

        // 따로 둔 메서드: ECDsa 형식이 없는 런타임에서는 이 메서드를 부를 때 예외가 난다.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PlatformVerify(byte[] data, byte[] sig, byte[] pub)
        {
            var q = new ECPoint { X = P256.Slice(pub, 0), Y = P256.Slice(pub, 32) };
            using (ECDsa ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = q }))
                return ec.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
    }

    /// <summary>매니페스트 서명 (관리 코드). 개인키는 d 32바이트 base64.</summary>
    public static class ManifestSigner
    {
        public static string Sign(byte[] data, string privateKeyBase64)
        {
            BigInteger d = P256.ToInt(Convert.FromBase64String(privateKeyBase64));
            BigInteger e = P256.Hash(data);
            while (true)
            {
                BigInteger k = P256.RandomScalar();
                BigInteger r = P256.Mod(P256.ToAffine(P256.Mul(k, P256.G))[0], P256.N);
                if (r.IsZero) continue;
                BigInteger s = P256.Mod(BigInteger.ModPow(k, P256.N - 2, P256.N) * (e + r * d), P256.N);
                if (s.IsZero) continue;
                return Convert.ToBase64String(P256.Concat(P256.ToBytes(r), P256.ToBytes(s)));
            }
        }
    }

    /// <summary>서명 키 쌍 만들기.</summary>
    public static class KeyGen
    {
        public static void Generate(out string privateKey, out string publicKey)
        {
            BigInteger d = P256.RandomScalar();
            BigInteger[] q = P256.ToAffine(P256.Mul(d, P256.G));
            privateKey = Convert.ToBase64String(P256.ToBytes(d));
            publicKey = Convert.ToBase64String(P256.Concat(P256.ToBytes(q[0]), P256.ToBytes(q[1])));
        }
    }

    /// <summary>NIST P-256 곡선 계산 (야코비 좌표, a = -3).</summary>
    internal static class P256
    {
        internal static readonly BigInteger P = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
        internal static readonly BigInteger N = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
        private static readonly BigInteger B = Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
        internal static readonly BigInteger[] G =
        {
            Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296"),
            Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5"),
            BigInteger.One,
        };

        private static BigInteger Hex(string s) { return BigInteger.Parse("0" + s, NumberStyles.HexNumber); }

        internal static BigInteger Mod(BigInteger x, BigInteger m) { x %= m; return x.Sign < 0 ? x + m : x; }

        private static BigInteger F(BigInteger x) { return Mod(x, P); }

        internal static bool Verify(byte[] data, byte[] sig, byte[] pub)
        {
            BigInteger r = ToInt(Slice(sig, 0)), s = ToInt(Slice(sig, 32));
            BigInteger x = ToInt(Slice(pub, 0)), y = ToInt(Slice(pub, 32));
            if (r.IsZero || s.IsZero || r >= N || s >= N || x >= P || y >= P) return false;
            // 공개키가 곡선 위의 점인지: y² = x³ - 3x + b
            if (F(y * y) != F(x * x * x - 3 * x + B)) return false;
            BigInteger w = BigInteger.ModPow(s, N - 2, N);
            BigInteger[] sum = Add(Mul(Mod(Hash(data) * w, N), G), Mul(Mod(r * w, N), new[] { x, y, BigInteger.One }));
            if (sum[2].IsZero) return false;
            return Mod(ToAffine(sum)[0], N) == r;
        }

        internal static BigInteger[] Mul(BigInteger k, BigInteger[] pt)
        {
            BigInteger[] acc = { BigInteger.Zero, BigInteger.One, BigInteger.Zero };
            for (int i = 255; i >= 0; i--)   // k < N < 2^256
            {
                acc = Double(acc);
                if (!(k >> i).IsEven) acc = Add(acc, pt);
            }
            return acc;
        }

        private static BigInteger[] Double(BigInteger[] p)
        {
            if (p[2].IsZero || p[1].IsZero) return new[] { BigInteger.Zero, BigInteger.One, BigInteger.Zero };
            BigInteger delta = F(p[2] * p[2]), gamma = F(p[1] * p[1]), beta = F(p[0] * gamma);
            BigInteger alpha = F(3 * (p[0] - delta) * (p[0] + delta));
            BigInteger x3 = F(alpha * alpha - 8 * beta);
            BigInteger z3 = F((p[1] + p[2]) * (p[1] + p[2]) - gamma - delta);
            BigInteger y3 = F(alpha * (4 * beta - x3) - 8 * gamma * gamma);
            return new[] { x3, y3, z3 };
        }

        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
        {
            if (p[2].IsZero) return q;
            if (q[2].IsZero) return p;
            BigInteger z1z1 = F(p[2] * p[2]), z2z2 = F(q[2] * q[2]);
            BigInteger u1 = F(p[0] * z2z2), u2 = F(q[0] * z1z1);
            BigInteger s1 = F(p[1] * q[2] * z2z2), s2 = F(q[1] * p[2] * z1z1);
            if (u1 == u2) return s1 == s2 ? Double(p) : new[] { BigInteger.Zero, BigInteger.One, BigInteger.Zero };
            BigInteger h = F(u2 - u1), rr = F(s2 - s1);
            BigInteger h2 = F(h * h), h3 = F(h * h2), u1h2 = F(u1 * h2);
            BigInteger x3 = F(rr * rr - h3 - 2 * u1h2);
            BigInteger y3 = F(rr * (u1h2 - x3) - s1 * h3);
            return new[] { x3, y3, F(p[2] * q[2] * h) };
        }

        internal static BigInteger[] ToAffine(BigInteger[] p)
        {
            BigInteger zi = BigInteger.ModPow(p[2], P - 2, P), zi2 = F(zi * zi);
            return new[] { F(p[0] * zi2), F(p[1] * zi2 * zi) };
        }

        internal static BigInteger Hash(byte[] data)
        {
            using (var sha = SHA256.Create()) return ToInt(sha.ComputeHash(data));
        }

        internal static BigInteger RandomScalar()
        {
            var b = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                while (true)
                {
                    rng.GetBytes(b);
                    BigInteger k = ToInt(b);
                    if (!k.IsZero && k < N) return k;
                }
            }
        }

        /// <summary>부호 없는 빅엔디언 바이트 → 정수.</summary>
        internal static BigInteger ToInt(byte[] be)
        {
            var le = new byte[be.Length + 1];
            for (int i = 0; i < be.Length; i++) le[i] = be[be.Length - 1 - i];
            return new BigInteger(le);
        }

        /// <summary>정수 → 32바이트 빅엔디언.</summary>
        internal static byte[] ToBytes(BigInteger v)
        {
            byte[] le = v.ToByteArray();
            var be = new byte[32];
            for (int i = 0; i < 32 && i < le.Length; i++) be[31 - i] = le[i];
            return be;
        }

        internal static byte[] Slice(byte[] b, int offset)
        {
            var r = new byte[32];
            Array.Copy(b, offset, r, 0, 32);
            return r;
        }

        internal static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Length);
            return r;
        }
    }
}
