/*
 * Lists the file kinds with fixed numeric values 0 through 6; Unknown is never classified.
 */
namespace Belvonia.Tools.Server;

public enum LiveryFileKind
{
	Yft = 0,
	HiYft = 1,
	Ytd = 2,
	CarVariations = 3,
	Vehicles = 4,
	Image = 5,
	Unknown = 6,
}
