/*
 * Service contract that extends IServiceBase and receives the export service's port number.
 */
namespace UpgradeObjects.Service;

public interface IController : IServiceBase
{
    void AnnounceExportServicePort(int port);
}
