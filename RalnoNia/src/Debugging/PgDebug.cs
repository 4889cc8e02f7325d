/*
 * Assertion and panic helpers. DebugAssert and DevAssert are Conditional on DEBUG, so calls to
 * them, and the evaluation of their arguments, are dropped from other builds. Only their message
 * overloads print anything, and DevAssert also needs DoDevAsserts set. RuntimeAssert, PanicIfNot
 * and NotImplemented run in every build and funnel into Panic, which breaks into the debugger and
 * then throws a PanicException.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace RalnoNia.Debugging
{
    /// <summary>
    /// Contains helper methods and booleans for configuring how the API aids the programmer displaying certain information, asserts and logging such event.
    /// </summary>
    public static class PgDebug
    {
        /// <summary>
        /// Starts false, so DevAssert prints nothing until this is turned on.
        /// </summary>
        public static bool DoDevAsserts;

        /// <summary>
        /// This overload has an empty body, so it does nothing even in DEBUG builds.
        /// </summary>
        [DebuggerStepThrough]
        [StackTraceHidden]
        [Conditional("DEBUG")]
        public static void DebugAssert(bool condition) { }

        [DebuggerStepThrough]
        [StackTraceHidden]
        [Conditional("DEBUG")]
        public static void DebugAssert(bool condition, string message)
        {
            if (!condition)
            {
                Console.WriteLine(message);
            }
        }

        [DebuggerStepThrough]
        [StackTraceHidden]
        [Conditional("DEBUG")]
        public static void DevAssert(bool condition) { }

        [DebuggerStepThrough]
        [StackTraceHidden]
        [Conditional("DEBUG")]
        public static void DevAssert(bool condition, string message)
        {
            if (DoDevAsserts && !condition) Console.WriteLine(message);
        }

        [DebuggerStepThrough]
        [StackTraceHidden]
        public static void Break()
        {
            Debugger.Break();
        }

        /// <summary>
        /// When no message is passed, CallerArgumentExpression fills in the source text of the
        /// condition. For example, RuntimeAssert(count &gt; 0) panics with the message "count &gt;
        /// 0".
        /// </summary>
        [DebuggerStepThrough]
        [StackTraceHidden]
        [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
        public static void RuntimeAssert(bool condition, [CallerArgumentExpression(nameof(condition))] string? message = null)
        {
            if (!condition)
            {
                Panic(message);
            }
        }

        [DebuggerStepThrough]
        [StackTraceHidden]
        public static void Panic(string? error)
        {
            Debugger.Break();
            // The throw comes after the break, so resuming in the debugger still unwinds the
            // caller instead of carrying on past the failed check.
            throw new PanicException(error);
        }

        [DebuggerStepThrough]
        [StackTraceHidden]
        public static void PanicIfNot(bool condition, string? error)
        {
            if (!condition)
            {
                Panic(error);
            }
        }

        [DebuggerStepThrough]
        [StackTraceHidden]
        public static void NotImplemented([CallerMemberName] string? feature = null)
        {
            // CallerMemberName supplies the calling member's name, so a call from Render panics
            // with "'Render' has not been implemented.".
            Panic($"'{feature}' has not been implemented.");
        }

    }

    public class PanicException(string message) : Exception(message) { }
}
