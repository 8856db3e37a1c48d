/*
 * An immutable value that pairs a storage quota with an available amount, both set only through
 * the constructor.
 */
namespace Scriptorium {
    struct SLibraryStorageQuota {
        internal readonly long Quota, Available;

        internal SLibraryStorageQuota(long quota, long available) {
            this.Quota = quota;
            this.Available = available;
        }
    }
}
