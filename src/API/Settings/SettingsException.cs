/*
 * An exception that carries only a message and adds no data of its own.
 */
using System;

namespace Worldhalla.API.Settings
{
    public class SettingsException(string message) : Exception(message)
    {
    }
}
