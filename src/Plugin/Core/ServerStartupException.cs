/*
 * Signals a startup configuration error, such as creation settings given without a generator.
 */
using System;

namespace Worldhalla.Plugin.Core {

  public sealed class ServerStartupException : Exception {

    public ServerStartupException(string message) : base(message) {
    }
  }
}
