using UnityEngine;

// Turns emission on for the assigned materials at runtime and marks it as realtime emissive.
public class MaterialEmissionFixup : MonoBehaviour
{
    [SerializeField] private Material[] materials;
    [SerializeField] private Color emissionColor = new Color(0f, 2.5f, 3.5f);

    private void Awake()
    {
        // Null slots in the array are skipped.
        foreach (var material in materials)
        {
            if (material == null)
            {
                continue;
            }

            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", emissionColor);
            // These are shared material assets, so the change affects every renderer that uses
            // them; in the editor it can persist in the asset.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
    }
}
