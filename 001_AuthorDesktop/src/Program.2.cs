using EvtaTix.Analysis;

/// <summary>
/// Routes the service answers; MethodNotAllowed and NotFound name rejected requests.
/// </summary>
public enum PanelRoute
{
    Page,
    Events,
    ValuePath,
    Field,
    Fields,
    TableExport,
    ViewModelExport,
    DocumentExport,
    FieldLineage,
    FieldDiff,
    DocumentDiff,
    LoadModel,
    SyncAuthor,
    MethodNotAllowed,
    NotFound,
}
