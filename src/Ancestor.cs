/// <summary>
/// Value-equal pair of element and name, with a NameIsRef flag defaulting to false.
/// </summary>
public readonly record struct Ancestor(string Element, string Name, bool NameIsRef = false);
