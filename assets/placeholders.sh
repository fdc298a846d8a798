#!/bin/bash
# Makes the plain placeholder art under assets/blocks (imagemagick). Run from the repo root:
#   bash assets/placeholders.sh
set -e
B=assets/blocks
mkdir -p $B
plain() { convert -size ${3:-16}x${3:-16} "xc:$2" -strip "PNG32:$B/$1.png"; }

# terrain and plants (blocks/NAME.png, NAME_top.png where the block has a top)
plain Dirt '#7a5230'; plain Grass '#6b5a2a'; plain Grass_top '#4c9a2a'
plain GrassSm '#6b5a2a'; plain GrassSm_top '#4c9a2a'
plain Rock '#808080'; plain RockSm '#808080'; plain Stone '#9a9a9a'
plain Sand '#d8c98a'; plain SandSm '#d8c98a'; plain SandSm_top '#d8c98a'
plain Snow '#f4f4f8'; plain SnowSm '#f4f4f8'; plain Clay '#a06a50'; plain Ice '#a8d0f0a0'
plain Water '#2a5ad0a0'; plain Water2 '#2a5ad0a0'; plain Lava '#e05010'; plain Lava2 '#e05010'
plain Iron_ore '#b08870'; plain Diamond_ore '#70d0d0'; plain Tree '#6a4a28'; plain Oak_leaves '#2f7a20'
# the lower-case names are what the block texture lists of Dirt and the smooth grass ask for
plain grasssm '#6b5a2a'; plain grasssm_top '#4c9a2a'; plain lushsm_top '#3f8a22'
plain Brick '#a04030'; plain Glass '#d0f0ff60'; plain Oak_wood '#6a4a28'; plain Concrete_block '#b0b0b0'
plain Copper_ore '#b07040'; plain Fluorite '#9060c0'; plain Lime '#d8d8c0'; plain Marble '#e8e8e0'
plain Bronze '#b08a3c'
# building tools and the cauldron (held tools, pads, the cauldron block, its screen and what it makes)
plain Select '#e0d040'; plain Paste '#40a0e0'; plain Eraser '#e06080'; plain Big_Eraser '#c03060'
plain Transporter '#30c0b0'; plain Cauldron '#404040'; plain Cauldron_top '#202020'; plain cauldron_on '#c05020'
plain Iron '#c8c8d0'; plain Copper '#c87838'
convert -size 64x64 xc:'#303030' -fill '#181818' -draw 'ellipse 32,38 26,20 0,360' -strip "PNG32:$B/cauldron_ui.png"
convert -size 64x64 xc:'#303030' -fill '#c05020' -draw 'ellipse 32,38 26,20 0,360' -strip "PNG32:$B/cauldron_ui_on.png"
# players and creatures
plain face '#e0b090'; plain skin '#3060a0'
# the creatures' bodies, faces and effects (Tlist's names, Wolf's fur)
plain dress '#404870'; plain lurker_dress '#303030'; plain lavaman_skin '#c04010'; plain shadow_skin '#202028'
plain screamer_skin '#80a040'; plain gateman_skin '#707080'; plain icequeen_skin '#c0e0f0'; plain wolf '#707070'
for f in lavaman shadowman screamer throwman gateman icequeen; do plain face_$f '#e0b090'; done
plain flames '#f08020c0'; plain bubbles '#c0e0ff80'; plain ice '#a8d0f0a0'
for f in Small_Flower Daisy Daisy2 Rose Weed Shrub Small_bush Bush White_flower; do
	convert -size 16x16 xc:none -fill '#3a8a2a' -draw 'rectangle 7,6 8,15' -fill '#e0d040' -draw 'rectangle 5,2 10,6' -strip "PNG32:$B/$f.png"
done

# sky boxes (Vshape.skybox_files), sun, selection box, crack overlay
for s in right left back front top bottom; do plain plain_sky_$s '#77afe8'; plain stars_$s '#1b1a18'; done
plain sun '#fff2a0'; plain brick '#a04030'
for i in 1 2 3 4 5 6 7 8 9; do plain cracking$i "rgba(0,0,0,0.$((i*8/10+1)))"; done

# 2D overlay: crosshair, HUD gauges, help, death screen, inventory cell, parchment
convert -size 32x32 xc:none -fill white -draw 'rectangle 15,4 16,27' -draw 'rectangle 4,15 27,16' -strip "PNG32:$B/crosshair.png"
convert -size 32x32 xc:none -fill '#ffe040' -draw 'rectangle 15,4 16,27' -draw 'rectangle 4,15 27,16' -strip "PNG32:$B/crosshair2.png"
for f in health2:'#d02020' armor_ball:'#a0a0b0' magic1:'#3050e0' air1:'#c0e0ff'; do
	n=${f%%:*}; c=${f#*:}
	convert -size 32x32 xc:none -fill "$c" -draw 'circle 15.5,15.5 15.5,1' -strip "PNG32:$B/$n.png"
done
# the frames Ui draws over the gauges: rings, so that a gauge's level shows inside
for f in health3:'#802020' magic2:'#203090'; do
	n=${f%%:*}; c=${f#*:}
	convert -size 32x32 xc:none -fill none -stroke "$c" -strokewidth 3 -draw 'circle 15.5,15.5 15.5,2' -strip "PNG32:$B/$n.png"
done
plain help '#e0e0e0' 32; plain dead '#600000' 32; plain border '#40404080' 32
plain parchment '#e8d8a8' 32; plain parchement '#e8d8a8' 32

# the font: ASCII 32..127 in 16 columns x 6 rows of 16x16 cells (Bfont)
T=$(mktemp -d)
for i in $(seq 32 127); do
	c=$(printf "\\$(printf '%03o' $i)")
	case "$c" in '%') c='%%';; '\') c='\\';; esac
	if [ $i -eq 32 ] || [ $i -eq 127 ]; then
		convert -size 16x16 xc:none "PNG32:$T/$i.png"
	else
		convert -size 16x16 xc:none -font DejaVu-Sans-Mono-Bold -pointsize 14 -fill white -gravity center -annotate +0+0 "$c" "PNG32:$T/$i.png"
	fi
done
montage $(for i in $(seq 32 127); do echo $T/$i.png; done) -tile 16x6 -geometry 16x16+0+0 -background none "PNG32:$B/font.png"
rm -rf $T

# spellbook (Ui.show_spellbook) and the text page's buttons (Ui.show_spells, show_quests); Gwindow writes
# each button's name on it
convert -size 64x64 xc:'#6a3a1a' -fill '#e8d8a8' -draw 'rectangle 8,6 55,57' -fill '#6a3a1a' -draw 'rectangle 30,6 33,57' -strip "PNG32:$B/spellbook.png"
for f in button_back button_all button_pageup button_pagedown; do
	convert -size 64x32 xc:'#303848' -fill none -stroke '#8090b0' -draw 'rectangle 1,1 62,30' -strip "PNG32:$B/$f.png"
done
