// Cross-fade: the from side fades out while the to side fades in.
vec4 transition(vec2 uv) {
    return mix(getFromColor(uv), getToColor(uv), progress);
}
