/*
 * Receives one cloneable file; PutFile reports the outcome as a bool.
 */
namespace ZenteVex.Service
{
	public interface ICloneFilesDestination
	{
		bool PutFile( ICloneableFile theFile );
	}
}
