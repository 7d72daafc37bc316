/*
 * Catalog creation outcomes. The values are implicit, so Updated is 3, after Failed.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public enum LightroomCatalogStatus
{
    Created,
    AlreadyExists,
    Failed,
    Updated
}
