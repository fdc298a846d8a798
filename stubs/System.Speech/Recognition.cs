// Stand-in for System.Speech.Recognition, which Mono does not have. Mixing.cs imports the
// namespace but uses nothing from it, so it is declared empty.
namespace System.Speech.Recognition
{
}
