#version 130
// "phong" fragment shader: texture (plain or array layer), ambient + diffuse + specular, fog.
struct LightProperties {
	vec4 ambient;
	vec4 diffuse;
	vec4 specular;
	vec3 direction;
	float lamplevel;
	vec4 fog;
};
struct MaterialProperties {
	vec4 ambient;
	vec4 specular;
	vec4 diffuse;
	vec4 emission;
	float shininess;
};
uniform LightProperties u_light;
uniform MaterialProperties u_material;
uniform sampler2D u_texture;
uniform sampler2DArray u_tarray;
uniform float u_isarray;
uniform float u_isbump;
uniform float u_fog;
uniform float u_fogdepth;

in vec3 v_normal;
in vec3 v_lightdir;
in vec3 v_eye;
in vec3 v_texcoord;
in float v_light;
in float v_dist;

out vec4 fragColor;

void main()
{
	vec4 tex;
	if (u_isarray > 0.5) {
		tex = texture(u_tarray, v_texcoord);
	} else {
		tex = texture(u_texture, v_texcoord.xy);
	}
	if (tex.a < 0.1) {
		discard;
	}
	vec3 n = normalize(v_normal);
	vec3 l = normalize(v_lightdir);
	float diff = max(dot(n, l), 0.0);
	// a bump texture darkens its own dark texels where the light falls across them
	diff *= mix(1.0, dot(tex.rgb, vec3(0.333)) * 1.5, u_isbump);
	vec3 r = reflect(-l, n);
	float spec = 0.0;
	if (diff > 0.0) {
		spec = pow(max(dot(r, normalize(-v_eye)), 0.0), u_material.shininess);
	}
	vec3 light = u_material.ambient.rgb * u_light.ambient.rgb
		+ u_material.diffuse.rgb * u_light.diffuse.rgb * diff * 0.6;
	vec3 col = tex.rgb * light * v_light
		+ u_material.specular.rgb * u_light.specular.rgb * spec * 0.2 * v_light
		+ u_material.emission.rgb;
	float f = clamp((v_dist - u_fog) / u_fogdepth, 0.0, 1.0);
	col = mix(col, u_light.fog.rgb, f);
	fragColor = vec4(col, tex.a * u_material.diffuse.a);
}
