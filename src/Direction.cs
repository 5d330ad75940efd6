/*
 * Five named directions, with None as the default zero value.
 */
namespace EmotePersonalityOverhaul;

internal enum Direction { None, Left, Right, Up, Down }
