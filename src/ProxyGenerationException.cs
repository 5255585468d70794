/*
 * A message-only exception whose protected constructor restores an instance from SerializationInfo
 * during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    [Serializable]
    public class ProxyGenerationException : Exception
    {
        public ProxyGenerationException(string message)
            : base(message)
        {
        }

        protected ProxyGenerationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
