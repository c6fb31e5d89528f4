/*
 * Attribute holding one Type, set by its constructor and read through ReplaceType.
 */
using System;

namespace ZenriNor
{
    public class ReplaceComponentAttribute : Attribute
    {
        public ReplaceComponentAttribute(Type replaceType)
        {
            ReplaceType = replaceType;
        }

        public Type ReplaceType { get; private set; }
    }
}
