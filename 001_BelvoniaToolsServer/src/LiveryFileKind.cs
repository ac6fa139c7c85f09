/*
 * Lists six file kinds with fixed numeric values 0 through 5.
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
}
