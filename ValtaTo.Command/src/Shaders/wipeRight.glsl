// Wipe: a vertical edge moves from the left to the right, uncovering the to side behind it.
vec4 transition(vec2 uv) {
    return mix(getFromColor(uv), getToColor(uv), step(uv.x, progress));
}
