// Stand-in for the Unity engine (UnityEngine.Assertions.Assert): checks that throw an AssertionException when they fail.
using System;
using System.Collections.Generic;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage)
            : base(string.IsNullOrEmpty(userMessage) ? message : userMessage + "\n" + message)
        {
        }
    }

    public static class Assert
    {
        /// <summary>
        /// This check always runs here; Unity compiles its versions only where UNITY_ASSERTIONS is
        /// defined.
        /// </summary>
        public static void AreEqual<T>(T expected, T actual, string message = null)
        {
            if (!EqualityComparer<T>.Default.Equals(actual, expected))
            {
                throw new AssertionException($"Values are not equal.\nExpected: {expected} == {actual}", message);
            }
        }

        public static void AreNotEqual<T>(T expected, T actual, string message = null)
        {
            if (EqualityComparer<T>.Default.Equals(actual, expected))
            {
                throw new AssertionException($"Values are equal.\nExpected: {expected} != {actual}", message);
            }
        }
    }
}
