/*
 * Finds the real roots of cubic and quadratic polynomials in single precision, using a 1e-6
 * tolerance to decide when a leading coefficient or discriminant counts as zero. A cubic with a
 * near-zero leading term drops to the quadratic solver, and a quadratic with one drops to a linear
 * solve. Each method returns how many roots it wrote into its out parameters.
 */
using System;
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Text;

public static class Solver
{
    /// <summary>
    /// Unused outputs stay 0, and the near-zero a fallback never sets t3.
    /// </summary>
    public static int SolveCubic(float a, float b, float c, float d, out float t1, out float t2, out float t3)
    {
        t1 = t2 = t3 = 0;

        if (PgMath.Abs(a) < 1e-6f) 
            return SolveQuadratic(b, c, d, out t1, out t2);

        // Dividing by a makes the cubic monic, and q and r are the coefficients of the depressed
        // cubic in y = x + b/3, so each root subtracts b/3 back.
        b /= a; c /= a; d /= a;
        float q = (c - b * b / 3.0f);
        float r = (2.0f * b * b * b - 9.0f * b * c + 27.0f * d) / 27.0f;
        float disc = (r * r) / 4.0f + (q * q * q) / 27.0f;

        if (disc > 1e-6f)
        {
            float sqrtDisc = PgMath.Sqrt(disc);
            float A = PgMath.Sign(-r / 2.0f + sqrtDisc) * PgMath.Pow(PgMath.Abs(-r / 2.0f + sqrtDisc), 1.0f / 3.0f);
            float B = PgMath.Sign(-r / 2.0f - sqrtDisc) * PgMath.Pow(PgMath.Abs(-r / 2.0f - sqrtDisc), 1.0f / 3.0f);
            t1 = A + B - b / 3.0f;
            return 1;
        }
        else if (PgMath.Abs(disc) < 1e-6f)
        {
            if (PgMath.Abs(r) < 1e-6f) { t1 = -b / 3.0f; return 1; }
            float val = PgMath.Sign(-r) * PgMath.Pow(PgMath.Abs(r / 2.0f), 1.0f / 3.0f);
            t1 = 2.0f * val - b / 3.0f;
            t2 = -val - b / 3.0f;
            return 2;
        }
        else
        {
            float rho = PgMath.Sqrt(-q / 3.0f);
            // For x³−x, q=−1 and r=0, so rho≈0.577 and theta=π/6, giving the roots 1, 0 and −1.
            float theta = PgMath.Acos(3.0f * r / (2.0f * q) * PgMath.Sqrt(-3.0f / q)) / 3.0f;
            t1 = 2.0f * rho * PgMath.Cos(theta) - b / 3.0f;
            t2 = 2.0f * rho * PgMath.Cos(theta - 2.0f * MathF.PI / 3.0f) - b / 3.0f;
            t3 = 2.0f * rho * PgMath.Cos(theta - 4.0f * MathF.PI / 3.0f) - b / 3.0f;
            return 3;
        }
    }

    public static int SolveQuadratic(float a, float b, float c, out float t1, out float t2)
    {
        t1 = t2 = 0f;
        // Returns 0 when both a and b are near zero, even if c is zero too.
        if (PgMath.Abs(a) < 1e-6f) 
        {
            if (PgMath.Abs(b) < 1e-6f) return 0; // No solution
            t1 = -c / b;
            return 1; // Linear equation
        }

        float discriminant = b * b - 4 * a * c;
        if (discriminant < -1e-6f) return 0; // No real roots
        if (PgMath.Abs(discriminant) < 1e-6f) 
        {
            t1 = -b / (2f * a);
            return 1;
        }

        float sqrtD = PgMath.Sqrt(discriminant);
        t1 = (-b + sqrtD) / (2f * a);
        t2 = (-b - sqrtD) / (2f * a);
        return 2;
    }
    
}
