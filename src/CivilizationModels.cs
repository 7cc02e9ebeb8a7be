using DiceKingdoms.Game;
using MelsaNex.ModCore.Tools;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MelsaNex.ModCore;

/// <summary>Builds the models of a civilisation out of a copy of a built-in civilisation model.</summary>
/// <remarks>Meshes are grouped by their GameObject name ("&lt;group&gt;-mesh_LOD..."). The group of the
/// resembled civilisation gets the new mesh, every other group is emptied, and objects without a group
/// are left alone. The copy is made once per model and reused.</remarks>
internal static class CivilizationModels
{
    // Group-name suffixes of the five built-in civilisations, indexed by look.
    private static readonly string[] CivTokens = { "europe", "middle-east", "viking", "ancient", "maya" };

    public static BuildingVisual Get(string civName, int look, BuildingTypeName type,
        CivilizationSkins.ModelEntry model, BuildingVisual basePrefab)
    {
        // Once built, the copy is returned for every later call, whatever basePrefab is passed.
        if (model.Built != null) return model.Built;
        // With no base prefab nothing is made, and the caller keeps the game's own answer.
        if (basePrefab == null) return null;

        var copy = Prefabs.Copy(basePrefab);

        // A look outside 0-4 falls back to the europe token.
        string token = look >= 0 && look < CivTokens.Length ? CivTokens[look] : "europe";
        // Inactive children are included, so LOD meshes that are hidden are replaced too.
        var meshes = copy.GetComponentsInChildren<MeshFilter>(true);

        // The group ending in the resembled civilisation's token takes the new mesh; if there is none,
        // the first group found does.
        string own = null;
        string any = null;
        foreach (var mesh in meshes)
        {
            string group = GroupOf(mesh.gameObject.name);
            if (group == null) continue;
            any ??= group;
            // The "-" means the token must be a whole suffix, so "wall-europe" matches the token
            // europe.
            if (own == null && group.EndsWith("-" + token, System.StringComparison.Ordinal)) own = group;
        }
        // When no group has the token, the first group takes the mesh. When no object has a group,
        // nothing is replaced.
        own ??= any;

        int shown = 0, blanked = 0;
        bool movedFlag = false;
        foreach (var mesh in meshes)
        {
            var name = mesh.gameObject.name;
            string group = GroupOf(name);
            if (group != null)
            {
                if (group == own) { mesh.sharedMesh = model.Mesh; shown++; }
                else                                              { mesh.sharedMesh = Meshes.Empty; blanked++; }
                continue;
            }

            // The big flag can be moved so it sits on the new model.
            if (name == "flag-big" && model.FlagPosition is Vector3 pos)
            {
                mesh.transform.localPosition = pos;
                // Turned only about the vertical axis, so the flag stays upright.
                mesh.transform.localRotation = Quaternion.Euler(0, model.FlagYaw, 0);
                movedFlag = true;
            }
        }

        bool icons = SetIcons(copy, model.Icons, civName, type);

        // Cached only once the meshes and icons are set.
        model.Built = copy;
        CoreLog.Info($"civilization '{civName}': own model for {type} made from '{basePrefab.name}' "
            + $"(meshes {shown}, blanked {blanked}, flag moved {movedFlag}, icons {icons})");
        return copy;
    }

    /// <summary>Replaces the copy's player colour sprites, one per player colour. Only on the
    /// copy: the prefab every civilisation shares keeps its own. An array of the wrong size or with
    /// a missing sprite is ignored and the inherited icons stay.</summary>
    private static bool SetIcons(BuildingVisual copy, Sprite[] icons, string civName, BuildingTypeName type)
    {
        if (icons == null) return false;

        int needed = copy.icons?.Length ?? 0;
        // needed is 0 when the copy has no icons. Then only an empty array passes, and it replaces
        // the copy's icons with an empty array.
        if (icons.Length != needed || Array.IndexOf(icons, null) >= 0)
        {
            CoreLog.Warn($"civilization '{civName}': {type} icons ignored, need {needed} sprites "
                + $"(one per player colour), got {icons.Length}");
            return false;
        }

        // A new array goes on the copy, so the shared prefab keeps its own.
        copy.icons = new Il2CppReferenceArray<Sprite>(icons);
        return true;
    }

    private static string GroupOf(string objectName)
    {
        int lod = objectName.IndexOf("-mesh_LOD", System.StringComparison.Ordinal);
        // A name that starts with "-mesh_LOD" has no group. For example, "wall-europe-mesh_LOD0"
        // gives "wall-europe".
        return lod > 0 ? objectName[..lod] : null;
    }
}
