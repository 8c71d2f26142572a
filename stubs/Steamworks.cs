// Stand-in for the Steam client library (Steamworks.NET), a sign-in service that is not rebuilt here.
// Game1.cs names the namespace with `using Steamworks;` and calls nothing in it, so the namespace alone stands.
namespace Steamworks
{
}
