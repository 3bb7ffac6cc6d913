using Worldhalla.API.Noise;
using Worldhalla.API.World;

namespace Worldhalla.API {
}
