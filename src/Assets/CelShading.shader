// Placeholder for the real cel shading and ink shader: it only names the passes the mod looks up.
Shader "MunShot/CelShading"
{
    SubShader
    {
        Pass { Name "Flat" }
        Pass { Name "CelEffects" }
        Pass { Name "Outlines" }
        Pass { Name "Paper" }
        Pass { Name "Edges" }
        Pass { Name "Leaves" }
        Pass { Name "FarSurface" }
        Pass { Name "KeepDepth" }
        Pass { Name "KerbalInk" }
        Pass { Name "Effects" }
        Pass { Name "Bodies" }
        Pass { Name "Particles" }
        Pass { Name "ParticlePuffs" }
        Pass { Name "Smoke" }
        Pass { Name "Clouds" }
        Pass { Name "CloudDistance" }
    }
}
