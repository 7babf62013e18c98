// Stand-in for the game's LevelEffects class (Valheim): a starred creature's visual is larger and tinted.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    private Character m_character;
    private Vector3 m_baseScale;
    private Material m_baseMaterial;
    private int m_shownLevel = 1;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_baseScale = transform.localScale;
    }

    // Follows the creature's level: the one it woke with, and any it is given later.
    private void Update()
    {
        if (m_character != null && m_character.GetLevel() != m_shownLevel) SetupLevelVisualization(m_character.GetLevel());
    }

    // Level 2 (one star) takes the first setup; levels past the last keep the last.
    public void SetupLevelVisualization(int level)
    {
        m_shownLevel = level;
        if (level <= 1 || m_levelSetups.Count == 0) return;
        var setup = m_levelSetups[Mathf.Min(level - 2, m_levelSetups.Count - 1)];
        transform.localScale = m_baseScale * setup.m_scale;
        if (m_mainRender != null && (setup.m_hue != 0f || setup.m_saturation != 0f || setup.m_value != 0f))
        {
            if (m_baseMaterial == null) m_baseMaterial = m_mainRender.sharedMaterial;
            var mat = new Material(m_baseMaterial) { name = m_baseMaterial.name + "_level" + level };
            mat.SetFloat("_Hue", setup.m_hue);
            mat.SetFloat("_Saturation", setup.m_saturation);
            mat.SetFloat("_Value", setup.m_value);
            m_mainRender.sharedMaterial = mat;
        }
        if (setup.m_enableObject != null)
        {
            if (m_baseEnableObject != null) m_baseEnableObject.SetActive(false);
            setup.m_enableObject.SetActive(true);
        }
    }
}
