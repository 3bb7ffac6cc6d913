using System.Security.Cryptography;
using Worldhalla.API;
using Worldhalla.API.Generators;
using Worldhalla.API.Noise;
using Worldhalla.API.Settings;
using Worldhalla.API.Utils;
using Worldhalla.API.World;

namespace Worldhalla.API {
}
