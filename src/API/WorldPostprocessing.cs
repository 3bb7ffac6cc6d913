using Worldhalla.API.World;

namespace Worldhalla.API {
}
