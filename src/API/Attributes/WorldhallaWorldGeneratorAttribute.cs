/*
 * Marks a class as a world generator, keeping the guid string given to its constructor.
 */
using System;

namespace Worldhalla.API.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class WorldhallaWorldGeneratorAttribute(string guid) : Attribute
    {
        public string Guid { get; } = guid;
    }
}
