// Substituto do pacote Google.Cloud.Firestore (serviço de nuvem Google Cloud Firestore; o pacote não é servido aqui).
// Atributos de mapeamento: marcam as classes e as propriedades gravadas no armazém de documentos em memória.
namespace Google.Cloud.Firestore;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class FirestoreDataAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class FirestorePropertyAttribute : Attribute
{
    public string Name { get; }
    public FirestorePropertyAttribute() { }
    public FirestorePropertyAttribute(string name) => Name = name;
}
