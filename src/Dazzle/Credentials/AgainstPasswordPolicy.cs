/*
 * Exception that carries the acceptable-policy string given by the thrower, readable only by code
 * within the same assembly.
 */
using System;

namespace Dazzle.Credentials
{
    internal class AgainstPasswordPolicy : Exception
    {
        internal string acceptablePolicy;

        public AgainstPasswordPolicy(string acceptable)
        {
            acceptablePolicy = acceptable;
        }
    }
}
