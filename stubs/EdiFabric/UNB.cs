// Stand-in for EdiFabric's EDIFACT interchange header UNB.
namespace EdiFabric.Core.Model.Edi.Edifact;

public class UNB
{
}
