/*
 * Spawns Hati, aims at it and checks the presentation: the hover prompt, the on-screen label,
 * exactly one minimap pin, the weathered white material on every skinned mesh, and a mist aura
 * within 3 units of the dog. It then turns off the map-pin order through the F6 menu and checks
 * that the pin is gone.
 */
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class PresentationTests : HatiTest
{
    [Fact]
    public void J36_HoverTextPinMistAndWhiteFur()
    {
        Do("console companion dog", "wait 2", "aim Хати", "wait 0.2");
        string screen = Screen();
        Assert.Contains("[hover] Хати [E] Карман / [Shift + E] Сесть верхом", screen);
        Assert.Contains("<size=70%>Рядом</size> / Хати", screen);
        Assert.Single(Minimap.instance.m_pins, p => p.m_name == "Хати");
        CompanionDog dog = Dog();
        Assert.All(dog.GetComponentsInChildren<SkinnedMeshRenderer>(), r => Assert.StartsWith("Hati weathered white", r.sharedMaterials[0].name));
        GameObject aura = Host.objects.Find(o => o.name == "Hati_MistAura");
        Assert.True(Vector3.Distance(aura.transform.position, dog.transform.position) < 3f);
        Do("press F6", "click Приказы", "click Показывать Хати на моей карте", "wait 2.1");
        // StartsWith rejects any pin whose name merely begins with the dog's name, so this check
        // is stricter than the exact-name match above.
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name.StartsWith("Хати"));
    }
}
