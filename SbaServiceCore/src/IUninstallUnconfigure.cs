/*
 * WCF contract for an uninstall call that a login token authorizes.
 */
using System.ServiceModel;

namespace SbaServiceCore
{
	[ServiceContract(Namespace = "Sba")]
	public interface IUninstallUnconfigure
	{
		[OperationContract]
		int Uninstall(string loginToken);
	}
}
