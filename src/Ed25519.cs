/*
 * Verifies Ed25519 signatures using plain BigInteger arithmetic modulo P = 2^255-19. Points are
 * four-element arrays in extended coordinates (X, Y, Z, T), where x = X/Z, y = Y/Z and T = XY/Z.
 * Decompress and RecoverX turn 32-byte encodings of the key and of the signature's R into points.
 * Verify then checks S·B = R + h·A using Mul and Add, compares both sides with Same, and takes h
 * from SHA-512. Static fields initialise in textual order, so P must come before D, SqrtM1 and B,
 * whose initialisers call Mod, Inv and RecoverX.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

// Visor minimalista de Ed25519, hecho con BigInteger para evitar dependencias
// del sistema. Solo verifica firmas; nunca firma.
internal static class Ed25519
{
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger L = BigInteger.Pow(2, 252) +
        BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// The curve constant d = -121665/121666 mod P, built with the modular inverse.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inv(121666));
    /// <summary>
    /// This value squares to -1 mod P; RecoverX multiplies by it when the first candidate root
    /// misses.
    /// </summary>
    private static readonly BigInteger SqrtM1 =
        BigInteger.ModPow(2, (P - 1) / 4, P);
    private static readonly BigInteger[] B = BasePoint();

    private static BigInteger Mod(BigInteger x)
    {
        BigInteger r = x % P;
        return r.Sign >= 0 ? r : r + P;
    }

    private static BigInteger Inv(BigInteger x)
    {
        // Inverse by Fermat's little theorem, x^(P-2); a zero input yields zero rather than an
        // error.
        return BigInteger.ModPow(Mod(x), P - 2, P);
    }

    private static bool RecoverX(BigInteger y, int sign, out BigInteger x)
    {
        x = BigInteger.Zero;
        if (y >= P) return false;
        // Solving the curve equation for x gives x² = (y²-1)/(d·y²+1).
        BigInteger xx = Mod((y * y - 1) * Inv(D * y * y + 1));
        if (xx.IsZero) return sign == 0;
        // Candidate root via exponent (P+3)/8. If its square equals -xx instead, multiplying by
        // SqrtM1 corrects it. If neither matches, xx has no root and the encoding is rejected.
        BigInteger root = BigInteger.ModPow(xx, (P + 3) / 8, P);
        if (!Mod(root * root - xx).IsZero) root = Mod(root * SqrtM1);
        if (!Mod(root * root - xx).IsZero) return false;
        // sign selects the parity of x: when the root's parity differs, P - root has the other
        // parity.
        if (root % 2 != sign) root = P - root;
        x = root;
        return true;
    }

    private static BigInteger[] BasePoint()
    {
        BigInteger y = Mod(4 * Inv(5));
        BigInteger x;
        RecoverX(y, 0, out x);
        return new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
    }

    /// <summary>
    /// Unified extended-coordinate addition, which also handles doubling, as Mul does with Add(p,
    /// p).
    /// </summary>
    private static BigInteger[] Add(BigInteger[] p, BigInteger[] q)
    {
        BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0]));
        BigInteger b = Mod((p[1] + p[0]) * (q[1] + q[0]));
        BigInteger c = Mod(2 * p[3] * q[3] * D);
        BigInteger d = Mod(2 * p[2] * q[2]);
        BigInteger e = b - a, f = d - c, g = d + c, h = b + a;
        return new BigInteger[] { Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h) };
    }

    private static BigInteger[] Mul(BigInteger s, BigInteger[] p)
    {
        // Double-and-add from the low bit, starting at the identity (0, 1, 1, 0); s = 0 returns
        // the identity. For s = 5 (binary 101): r becomes p, p doubles twice to 4p, then r = p +
        // 4p = 5p.
        BigInteger[] r = new BigInteger[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
        while (s > 0)
        {
            if (!s.IsEven) r = Add(r, p);
            p = Add(p, p);
            s >>= 1;
        }
        return r;
    }

    private static bool Same(BigInteger[] p, BigInteger[] q)
    {
        // Cross-multiplying by Z compares affine x and y, so differently scaled forms of one point
        // match; T is not compared.
        return Mod(p[0] * q[2] - q[0] * p[2]).IsZero
            && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
    }

    private static BigInteger FromLittleEndian(byte[] b, int offset, int count)
    {
        // For example, the single byte 0xFF alone would read as -1, while 0xFF followed by 0x00
        // reads as 255.
        byte[] v = new byte[count + 1];
        Array.Copy(b, offset, v, 0, count);
        return new BigInteger(v); // un cero final evita números negativos
    }

    private static bool Decompress(byte[] s, int offset, out BigInteger[] point)
    {
        point = null;
        BigInteger y = FromLittleEndian(s, offset, 32);
        // The top bit of byte 31 carries the parity of x; the other 255 bits are y.
        int sign = (int)(y >> 255 & 1);
        y &= (BigInteger.One << 255) - 1;
        BigInteger x;
        if (!RecoverX(y, sign, out x)) return false;
        point = new BigInteger[] { x, y, BigInteger.One, Mod(x * y) };
        return true;
    }

    // Devuelve true si la firma es válida para el mensaje y la clave pública.
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey == null || publicKey.Length != 32) return false;
        if (signature == null || signature.Length != 64 || message == null) return false;
        BigInteger[] a;
        BigInteger[] r;
        if (!Decompress(publicKey, 0, out a)) return false;
        if (!Decompress(signature, 0, out r)) return false;
        BigInteger s = FromLittleEndian(signature, 32, 32);
        // Values of S at or above L are rejected.
        if (s >= L) return false;
        // The hash input is R, then the key, then the message, using the bytes exactly as
        // received.
        byte[] input = new byte[64 + message.Length];
        Array.Copy(signature, 0, input, 0, 32);
        Array.Copy(publicKey, 0, input, 32, 32);
        Array.Copy(message, 0, input, 64, message.Length);
        byte[] digest;
        using (SHA512 sha = SHA512.Create()) digest = sha.ComputeHash(input);
        // The 64-byte digest is read little-endian and reduced mod L.
        BigInteger h = FromLittleEndian(digest, 0, 64) % L;
        BigInteger[] left = Mul(s, B);
        BigInteger[] right = Add(r, Mul(h, a));
        return Same(left, right);
    }
}
