using System.Security.Cryptography;
using Worldhalla.API;
using Worldhalla.API.Settings;
using Worldhalla.API.World;

namespace Worldhalla.API {
}
