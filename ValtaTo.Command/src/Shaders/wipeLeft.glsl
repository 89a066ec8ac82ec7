// Wipe: a vertical edge moves from the right to the left, uncovering the to side behind it.
vec4 transition(vec2 uv) {
    return mix(getFromColor(uv), getToColor(uv), step(1.0 - uv.x, progress));
}
