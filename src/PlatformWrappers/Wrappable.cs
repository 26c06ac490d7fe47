/*
 * Contracts for objects that wrap a platform object under an Id: they are set up from it with
 * Init, refreshed from it with Update, push their properties back asynchronously, and are removed
 * with Remove. The derived contract also links an assigned wrappable and exposes its ID.
 */
using System.Threading.Tasks;
using System.Threading;
using Realms;

namespace Mobile4.PlatformWrappers
{
    internal interface Wrappable
    {
        string Id { get; set; }

        void Init(object platformObj);

        void Update(object platformObj);

        Task UpdatePlatformPropertiesAsync(CancellationToken token);

        void Remove();
    }

    internal interface WrappableWithAssigned : Wrappable
    {
        [Ignored]
        string AssignedId { get; }

        void SetAssigned(Wrappable assigned);
    }
}
