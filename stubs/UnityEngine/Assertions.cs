// Part of the stand-in for the Unity engine (not Unity): Assertions.Assert throws AssertionException on failure.
using System;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        readonly string m_UserMessage;
        public AssertionException(string message, string userMessage) : base(message) { m_UserMessage = userMessage; }
        public override string Message { get { return m_UserMessage != null ? base.Message + "\n" + m_UserMessage : base.Message; } }
    }

    /// <summary>
    /// Unlike Unity's Assert, whose methods are removed unless UNITY_ASSERTIONS is defined, these
    /// always run and throw on failure.
    /// </summary>
    public static class Assert
    {
        static void Fail(string message, string userMessage) { throw new AssertionException(message, userMessage); }

        public static void IsTrue(bool condition) { IsTrue(condition, null); }
        public static void IsTrue(bool condition, string message) { if (!condition) Fail("Value was False\nExpected: True", message); }
        public static void IsNotNull(object value) { IsNotNull(value, null); }

        public static void IsNotNull(object value, string message)
        {
            bool isNull = value == null || (value is Object o && o == null);
            if (isNull) Fail("Value was Null\nExpected: Value was not Null", message);
        }
    }
}
