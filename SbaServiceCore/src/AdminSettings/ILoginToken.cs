/*
 * A login token with an id, a validity check and an invalidation event.
 */
using System;
namespace SbaServiceCore.AdminSettings
{
    public interface ILoginToken
    {
        string Id { get; }

        event EventHandler TokenInvalid;
        bool IsTokenValid();
    }
}
