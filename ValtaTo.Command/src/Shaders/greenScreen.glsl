// Chroma key applied to the to side (GreenScreenTool passes the frame as both sides).
// Pixels whose chroma lies within `similarity` of the key colour become transparent,
// `smoothness` widens the edge between keyed and kept pixels, and `spill` sets how far
// from the key colour a kept pixel is still desaturated to hide the key colour's glow.
uniform float similarity, smoothness, spill;
uniform float keyColorR, keyColorG, keyColorB;

vec2 chroma(vec3 rgb) {
    return vec2(
        -0.169 * rgb.r - 0.331 * rgb.g + 0.500 * rgb.b,
         0.500 * rgb.r - 0.419 * rgb.g - 0.081 * rgb.b);
}

vec4 transition(vec2 uv) {
    vec4 color = getToColor(uv);
    float distanceToKey = distance(chroma(color.rgb), chroma(vec3(keyColorR, keyColorG, keyColorB)));
    float mask = distanceToKey - similarity;
    float alpha = pow(clamp(mask / max(smoothness, 0.0001), 0.0, 1.0), 1.5);
    float keep = pow(clamp(mask / max(spill, 0.0001), 0.0, 1.0), 1.5);
    float luma = dot(color.rgb, vec3(0.2126, 0.7152, 0.0722));
    color.rgb = mix(vec3(luma), color.rgb, keep);
    return vec4(color.rgb, color.a * alpha);
}
