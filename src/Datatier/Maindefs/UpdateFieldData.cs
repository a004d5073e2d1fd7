namespace MauiRouteApp.Datatier.Maindefs;

/// <summary>
/// One changed field of a notification; nothing reads its contents.
/// </summary>
public class UpdateFieldData
{
}
