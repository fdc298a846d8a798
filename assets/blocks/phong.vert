#version 130
// "phong" vertex shader: positions, per-vertex sun and lamp light, texture coordinates.
struct LightProperties {
	vec4 ambient;
	vec4 diffuse;
	vec4 specular;
	vec3 direction;
	float lamplevel;
	vec4 fog;
};
uniform mat4 u_modelViewMatrix;
uniform mat4 u_projectionMatrix;
uniform mat3 u_normalMatrix;
uniform mat3 u_lightMatrix;
uniform LightProperties u_light;

in vec3 a_vertex;
in vec3 a_normal;
in float a_level;
in float a_fixedlight;
in vec3 a_texcoord;

out vec3 v_normal;
out vec3 v_lightdir;
out vec3 v_eye;
out vec3 v_texcoord;
out float v_light;
out float v_dist;

void main()
{
	vec4 eye = u_modelViewMatrix * vec4(a_vertex, 1.0);
	v_eye = eye.xyz;
	v_dist = length(eye.xyz);
	v_normal = u_normalMatrix * a_normal;
	v_lightdir = u_lightMatrix * u_light.direction;
	v_texcoord = a_texcoord;
	// the sun part follows the time of day, the lamp part never drops below its own level
	v_light = max(a_level * u_light.lamplevel, a_fixedlight);
	gl_Position = u_projectionMatrix * eye;
}
