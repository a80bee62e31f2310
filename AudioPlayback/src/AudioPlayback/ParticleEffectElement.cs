/*
 * Renders stroke-driven particle effects over a source frame. A shared resource holds two pixel
 * shaders and a factory of sprite sequences, particle templates and named stamps. Each element
 * instance keeps a list of particle systems: index 0 follows the mouse pointer, and every other
 * entry is bound by guid to one recorded stroke. Each frame, onPreDraw calls
 * updateParticleSystems, which creates, feeds, kills and removes systems according to the stroke
 * records in ParamList. procAndRender then draws the background, advances every system with Proc
 * and composites them through drawParticleSystems. OnCreateInstanceResource must run first, since
 * it creates the background vertex and the pointer system that later code indexes without checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;


namespace AudioPlayback {
	/// <summary>
	/// Abstract base for particle effect elements. The virtual members initialize, createFactory
	/// and both procAndRender overloads let subclasses change setup and rendering. The private
	/// helpers carry the per-frame bookkeeping that ties stroke records to particle systems.
	/// </summary>
	public abstract class ParticleEffectElement : EffectElement {
		/// <summary>
		/// Holds the shared resource cast in setParticleEffectPluginResource. Its Factory is passed
		/// to every C_ParticleSystem this element creates, so it must be set before
		/// OnCreateInstanceResource or updateParticleSystems runs.
		/// </summary>
		protected ParticleEffectElementResource ParticleEffectPluginRes;
		/// <summary>
		/// Full-frame rectangle used to copy the input texture onto the output. It is created at
		/// source size and rebuilt by onSourceResized; OnClearInstanceResource and deleteRectVertex
		/// dispose it and set it to null.
		/// </summary>
		protected Vertex bg_vertex;
		/// <summary>
		/// Index 0 is the pointer system created in OnCreateInstanceResource. It is never deleted,
		/// because updateParticleSystems pre-marks it as claimed. Every later entry was appended
		/// for one stroke record, and that record stores the system's guid in
		/// bindParticleSystemGuid.
		/// </summary>
		protected List<C_ParticleSystem> particle_systems;
		/// <summary>
		/// Property returned by the latest onPreDraw. drawParticleSystems reads its
		/// mousePointerIsVisible flag, so drawing relies on onPreDraw having run at least once.
		/// </summary>
		ParticleProperty currentProperty;
		/// <summary>
		/// Name of the particle last stamped onto the pointer system. When the selected name
		/// differs from it, updateParticleSystems resets and restamps system 0.
		/// </summary>
		string selectedParticleName;
		/// <summary>
		/// Clock used for the pointer system, and for any system listed in
		/// procRecordInfoGuidWhenPause, while playback is paused. It copies renderTime on every
		/// frame that is not paused, and procAndRender adds one frame to it on each paused render,
		/// so those systems keep animating.
		/// </summary>
		long pausedRenderTime;
		/// <summary>
		/// Builds the background rectangle for a w by h frame and stores it in bg_vertex. No vertex
		/// already held in the field is disposed here; deleteRectVertex does that.
		/// </summary>
		protected void createRectVertex(int w, int h) {
			bg_vertex = Drawing.CreateRectVertex(1, w, h);
		}
		/// <summary>
		/// Disposes and clears bg_vertex. The null check makes a second call, or a call before
		/// creation, do nothing.
		/// </summary>
		protected void deleteRectVertex() {
			if(bg_vertex != null) {
				bg_vertex.Dispose();
				bg_vertex = null;
			}
		}
		/// <summary>
		/// Resets the remembered particle name to empty, so the next updateParticleSystems sees a
		/// change from any non-empty selection and stamps the pointer system. It then builds the
		/// parameter list from a default ParticleProperty.
		/// </summary>
		protected virtual void initialize(bool is_effectPen) {
			selectedParticleName = "";
			ParticlePropertySetting.createParamList(ParamList, new ParticleProperty(), is_effectPen);
		}
		/// <summary>
		/// Fills res with the same two ps_1_3 pixel shaders that CreatePluginResource builds, then
		/// fills the factory through the virtual createFactory.
		/// </summary>
		protected void createParticleEffectPluginResource(ParticleEffectElementResource res) {
			String s1, s0;
			// Copy shader: samples texture stage 0 and writes that texel to the output unchanged.
			s0 = @"   ps_1_3                                                      
                                                                            
                tex         t0                                              
                mov         r0, t0                                          
               ";
			// Color shader: multiplies the sampled texel by constant register c0.
			// drawParticleSystems supplies c0 as (1,1,1,1).
			s1 = @"   ps_1_3                                                         
                                                                                        
                        tex         t0                                                  
                        mul         r0, c0, t0                                          
                    ";
			res.CopyShader = new PixelShader(s0);
			res.ColorShader = new PixelShader(s1);
			// createFactory replaces any Factory already on res, so templates registered before
			// this call are lost.
			createFactory(res);
		}
		/// <summary>
		/// Rebuilds ParamList from the stamps held in the shared factory. Each stamp in every group
		/// becomes a StampInfo carrying its group label, name, generator, icon, continuum flag and
		/// lifetime. If the resource or its factory is null, the parameter list is left unchanged.
		/// A non-null resource of another type makes the cast throw.
		/// </summary>
		protected void setParticleEffectPluginResource(PluginResource res, bool is_effectPen) {
			String gr;
			C_Stamp sr;
			int i, j, n;
			SortedList<int, C_Stamp> gt;
			
			ParticleEffectPluginRes = (ParticleEffectElementResource)res;
			if(ParticleEffectPluginRes != null) {
				if(ParticleEffectPluginRes.Factory != null) {
					var sta_list = new List<StampInfo>();
					var is_arrange_show = false;
					for (i = 0; i < ParticleEffectPluginRes.Factory.Groups.Count; i++) {
						gt = ParticleEffectPluginRes.Factory.Groups.Values[i];
						for(j = 0; j < gt.Count; j++) {
							sr = gt.Values[j];
							gr = sr.Group;
							// Group names from createFactory take the form digit + separator +
							// title. Everything up to and including the first separator is cut
							// off, so only the title reaches the list. For example, with the
							// separator at index 1 in a 7-character group, Substring(2, 5) keeps
							// the last five characters.
							n = gr.IndexOf(ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN);
							// A group with no separator is passed through whole.
							if (n >= 0) {
								gr = gr.Substring(n + 1, gr.Length - n - 1);
							}
							sta_list.Add(new StampInfo(gr, sr.Name, sr.Generator, sr.IconFileName, sr.IsContinuum, sr.DurationOfLife));

							// The arrange option is turned on as soon as any stamp has a non-empty
							// group label after stripping. If every label is empty, it stays off.
							if (gr.CompareTo("") != 0) {
								is_arrange_show = true;
							}
						}
					}
					ParticlePropertySetting.createParamList(ParamList, sta_list, is_arrange_show, is_effectPen);
				}
			}
		}
		/// <summary>
		/// Builds a new factory from scratch. It registers 20 textures and 20 single-texture sprite
		/// sequences. It then adds particle templates in pairs: an EMT_ particle that shows a
		/// sequence, and a GEN_ particle that spawns it by name. Last, it adds the stamps that
		/// expose the GEN_ names in three numbered groups. There are three template families:
		/// fading points, cycle-generated lines, and shrinking animated points.
		/// </summary>
		protected virtual void createFactory(ParticleEffectElementResource res) {
			long j;
			C_Particle spr;
			C_ParamFloat fv;
			C_ParamFloat fw0, fw1;
			res.Factory = new C_Factory();

			// The texture paths here are the ones named again in AddSpriteSequences below. A path
			// changed in one place has to change in the other.
			res.AddTexture("ParticleEffectElement\\EffectPen_Circle_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Circle_Point_forLine.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationCircle_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationCircle_Point_forLine.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationCircle_Point_02.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationCircle_Point_forLine_02.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Square_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Square_Point_forLine.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationSquare_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationSquare_Point_forLine.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Heart_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_GradationHeart_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Star_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Arrow_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_DaiaTicktick_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Hexagon_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Shuriken_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Sun_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Ticktick_Point.png");
			res.AddTexture("ParticleEffectElement\\EffectPen_Wakuwaku_Point.png");

			// Sequence names registered here are the keys that each FlipCom below refers to, so a
			// rename must be applied to both.
			res.AddSpriteSequences("SEQ_CIRCLE_POINT_1", "ParticleEffectElement\\EffectPen_Circle_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_CIRCLE_LINE_1", "ParticleEffectElement\\EffectPen_Circle_Point_forLine.png", 1, 128);
			res.AddSpriteSequences("SEQ_GRADATIONCIRCLE_POINT_1", "ParticleEffectElement\\EffectPen_GradationCircle_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_GRADATIONCIRCLE_LINE_1", "ParticleEffectElement\\EffectPen_GradationCircle_Point_forLine.png", 1, 128);
			res.AddSpriteSequences("SEQ_GRADATIONCIRCLE_POINT_02_1", "ParticleEffectElement\\EffectPen_GradationCircle_Point_02.png", 1, 256);
			res.AddSpriteSequences("SEQ_GRADATIONCIRCLE_LINE_02_1", "ParticleEffectElement\\EffectPen_GradationCircle_Point_forLine_02.png", 1, 128);
			res.AddSpriteSequences("SEQ_SQUARE_POINT_1", "ParticleEffectElement\\EffectPen_Square_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_SQUARE_LINE_1", "ParticleEffectElement\\EffectPen_Square_Point_forLine.png", 1, 64);
			res.AddSpriteSequences("SEQ_GRADATIONSQUARE_POINT_1", "ParticleEffectElement\\EffectPen_GradationSquare_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_GRADATIONSQUARE_LINE_1", "ParticleEffectElement\\EffectPen_GradationSquare_Point_forLine.png", 1, 64);
			res.AddSpriteSequences("SEQ_HEART_POINT_1", "ParticleEffectElement\\EffectPen_Heart_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_GRADATIONHEART_POINT_1", "ParticleEffectElement\\EffectPen_GradationHeart_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_STAR_POINT_1", "ParticleEffectElement\\EffectPen_Star_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_ARROW_POINT_1", "ParticleEffectElement\\EffectPen_Arrow_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_DIAMONDTICKTICK_POINT_1", "ParticleEffectElement\\EffectPen_DaiaTicktick_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_HEXAGON_POINT_1", "ParticleEffectElement\\EffectPen_Hexagon_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_SHURIKEN_POINT_1", "ParticleEffectElement\\EffectPen_Shuriken_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_SUN_POINT_1", "ParticleEffectElement\\EffectPen_Sun_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_TICKTICK_POINT_1", "ParticleEffectElement\\EffectPen_Ticktick_Point.png", 1, 256);
			res.AddSpriteSequences("SEQ_WAKUWAKU_POINT_1", "ParticleEffectElement\\EffectPen_Wakuwaku_Point.png", 1, 256);

			// Fading point template. The particle shows its sequence, and a SwapCommandsCom(-1)
			// holds a transparency curve keyed from 1.0 at time 0 to 0.0 at the default lifetime,
			// with Slow_Fast easing. DyingTime uses the same lifetime, so the fade ends as the
			// particle's dying time is reached.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_CIRCLE_POINT_1", 0));
			var spr_0 = new SwapCommandsCom(-1);
			// Each template gets a freshly allocated C_ParamFloat, even when the variable is
			// reused, so no curve object is shared between two templates.
			fv = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fv.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_0.Add(new TransparencyCom(fv));
			spr.Commands.Add(spr_0);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			// This registered name is the string the GenerateCom on the next template looks up;
			// the two must match exactly.
			res.Factory.AddParticle("EMT_CIRCLE_POINT", spr);
			spr = new C_Particle();
			// The GEN_ template spawns one EMT_CIRCLE_POINT at offset 0 and shares its lifetime.
			// Stamps refer to GEN_ names, never to EMT_ names directly.
			spr.Commands.Add(new GenerateCom("EMT_CIRCLE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_CIRCLE_POINT", spr);

			// Same pair pattern as the circle point, using the gradation circle sequence; the fw0
			// and fw1 variables alternate only as local names.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_POINT_1", 0));
			var spr_1 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_1.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_1);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_GRADATIONCIRCLE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_GRADATIONCIRCLE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_GRADATIONCIRCLE_POINT", spr);

			// Second gradation circle variant, built the same way with its own sequence and curve
			// object.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_POINT_02_1", 0));
			var spr_2 = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw1.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_2.Add(new TransparencyCom(fw1));
			spr.Commands.Add(spr_2);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_GRADATIONCIRCLE_POINT_02", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_GRADATIONCIRCLE_POINT_02", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_GRADATIONCIRCLE_POINT_02", spr);

			// Square point pair, identical in structure to the circle pair apart from the sequence
			// and names.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SQUARE_POINT_1", 0));
			var spr_3 = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fv.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_3.Add(new TransparencyCom(fv));
			spr.Commands.Add(spr_3);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_SQUARE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_SQUARE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_SQUARE_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONSQUARE_POINT_1", 0));
			var spr_4 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_4.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_4);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_GRADATIONSQUARE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_GRADATIONSQUARE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_GRADATIONSQUARE_POINT", spr);

			// Heart, star, arrow, diamond, hexagon, shuriken, sun, ticktick and wakuwaku point
			// pairs follow with the same fade curve and default lifetime, each pointing at its own
			// sequence.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_HEART_POINT_1", 0));
			var spr_5 = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw1.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_5.Add(new TransparencyCom(fw1));
			spr.Commands.Add(spr_5);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_HEART_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_HEART_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_HEART_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONHEART_POINT_1", 0));
			var spr_6 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_6.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_6);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_GRADATIONHEART_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_GRADATIONHEART_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_GRADATIONHEART_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_STAR_POINT_1", 0));
			var spr_7 = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw1.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_7.Add(new TransparencyCom(fw1));
			spr.Commands.Add(spr_7);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_STAR_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_STAR_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_STAR_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_ARROW_POINT_1", 0));
			var spr_8 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_8.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_8);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ARROW_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ARROW_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_ARROW_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_DIAMONDTICKTICK_POINT_1", 0));
			var spr_9 = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw1.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_9.Add(new TransparencyCom(fw1));
			spr.Commands.Add(spr_9);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_DIAMONDTICKTICK_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_DIAMONDTICKTICK_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_DIAMONDTICKTICK_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_HEXAGON_POINT_1", 0));
			var spr_10 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_10.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_10);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_HEXAGON_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_HEXAGON_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_HEXAGON_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SHURIKEN_POINT_1", 0));
			var spr_11 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_11.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_11);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_SHURIKEN_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_SHURIKEN_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_SHURIKEN_POINT", spr);


			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SUN_POINT_1", 0));
			var spr_12 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_12.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_12);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_SUN_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_SUN_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_SUN_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_TICKTICK_POINT_1", 0));
			var spr_13 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_13.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_13);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_TICKTICK_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_TICKTICK_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_TICKTICK_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_WAKUWAKU_POINT_1", 0));
			var spr_14 = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Slow_Fast"));
			fw0.Add(j, new C_KeyFloat(0.0f, "Slow_Fast"));
			spr_14.Add(new TransparencyCom(fw0));
			spr.Commands.Add(spr_14);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_WAKUWAKU_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_WAKUWAKU_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_NANO;
			res.Factory.AddParticle("GEN_WAKUWAKU_POINT", spr);

			//LINE系
			spr = new C_Particle();
			// Line templates differ from points. The EMT_ particle only shows the line sequence
			// and sets no DyingTime or transparency curve. The GEN_ particle uses CycleGenerateCom
			// with CYCLE_GEN_SPAN_30FPS, so it keeps emitting while it lives. The matching stamps
			// are registered with isContinuum true.
			spr.Commands.Add(new FlipCom("SEQ_CIRCLE_LINE_1", 0));
			res.Factory.AddParticle("EMT_CIRCLE_LINE", spr);
			spr = new C_Particle();
			spr.Commands.Add(new CycleGenerateCom("EMT_CIRCLE_LINE", ParticleElementDefines.CYCLE_GEN_SPAN_30FPS));
			res.Factory.AddParticle("GEN_CIRCLE_LINE", spr);

			spr = new C_Particle();
			// Gradation circle line pair, same structure as the circle line pair.
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_LINE_1", 0));
			res.Factory.AddParticle("EMT_GRADATIONCIRCLE_LINE", spr);
			spr = new C_Particle();
			spr.Commands.Add(new CycleGenerateCom("EMT_GRADATIONCIRCLE_LINE", ParticleElementDefines.CYCLE_GEN_SPAN_30FPS));
			res.Factory.AddParticle("GEN_GRADATIONCIRCLE_LINE", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_LINE_02_1", 0));
			res.Factory.AddParticle("EMT_GRADATIONCIRCLE_LINE_02", spr);
			spr = new C_Particle();
			spr.Commands.Add(new CycleGenerateCom("EMT_GRADATIONCIRCLE_LINE_02", ParticleElementDefines.CYCLE_GEN_SPAN_30FPS));
			res.Factory.AddParticle("GEN_GRADATIONCIRCLE_LINE_02", spr);

			spr = new C_Particle();
			// Square line pair; its sequence was registered with a different last argument from
			// the circle lines.
			spr.Commands.Add(new FlipCom("SEQ_SQUARE_LINE_1", 0));
			res.Factory.AddParticle("EMT_SQUARE_LINE", spr);
			spr = new C_Particle();
			spr.Commands.Add(new CycleGenerateCom("EMT_SQUARE_LINE", ParticleElementDefines.CYCLE_GEN_SPAN_30FPS));
			res.Factory.AddParticle("GEN_SQUARE_LINE", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONSQUARE_LINE_1", 0));
			res.Factory.AddParticle("EMT_GRADATIONSQUARE_LINE", spr);
			spr = new C_Particle();
			spr.Commands.Add(new CycleGenerateCom("EMT_GRADATIONSQUARE_LINE", ParticleElementDefines.CYCLE_GEN_SPAN_30FPS));
			res.Factory.AddParticle("GEN_GRADATIONSQUARE_LINE", spr);

			//以下よりアニメーション
			spr = new C_Particle();
			// Animated point template. A ScaleCom curve keyed from 1.0 (Linear) at time 0 to 0.0
			// (Rigid) at the long lifetime shrinks the particle, and DyingTime uses
			// DEFAULT_DURATION_OF_LONGLIFE_NANO instead of the default lifetime.
			spr.Commands.Add(new FlipCom("SEQ_CIRCLE_POINT_1", 0));
			var spr_anime_circle = new SwapCommandsCom(-1);
			var fc0 = new C_ParamFloat();
			var j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fc0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fc0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_circle.Add(new ScaleCom(fc0));
			// Here DyingTime is set before the swap command is added, but the command order is
			// still flip, swap, attach, which matches the other templates.
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(spr_anime_circle);
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_CIRCLE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_CIRCLE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_CIRCLE_POINT", spr);

			// Remaining animated pairs follow the same scale curve and long lifetime with their
			// own sequences.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_POINT_1", 0));
			var spr_anime_gradation_circle = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_gradation_circle.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_gradation_circle);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_GRADATIONCIRCLE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_GRADATIONCIRCLE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_GRADATIONCIRCLE_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONCIRCLE_POINT_02_1", 0));
			var spr_anime_gradation_circle_02 = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw1.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_gradation_circle_02.Add(new ScaleCom(fw1));
			spr.Commands.Add(spr_anime_gradation_circle_02);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_GRADATIONCIRCLE_POINT_02", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_GRADATIONCIRCLE_POINT_02", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_GRADATIONCIRCLE_POINT_02", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SQUARE_POINT_1", 0));
			var spr_anime_square = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fv.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_square.Add(new ScaleCom(fv));
			spr.Commands.Add(spr_anime_square);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_SQUARE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_SQUARE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_SQUARE_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONSQUARE_POINT_1", 0));
			var spr_anime_gradation_square = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_gradation_square.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_gradation_square);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_GRADATIONSQUARE_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_GRADATIONSQUARE_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_GRADATIONSQUARE_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_HEART_POINT_1", 0));
			var spr_anime_heart = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fv.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_heart.Add(new ScaleCom(fv));
			spr.Commands.Add(spr_anime_heart);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_HEART_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_HEART_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_HEART_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_GRADATIONHEART_POINT_1", 0));
			var spr_anime_gradation_heart = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw1.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_gradation_heart.Add(new ScaleCom(fw1));
			spr.Commands.Add(spr_anime_gradation_heart);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_GRADATIONHEART_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_GRADATIONHEART_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_GRADATIONHEART_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_STAR_POINT_1", 0));
			// The star adds CycleRotateCom twice: once directly on the particle and once inside
			// the swap group beside the scale curve. The shuriken below does the same; no other
			// animated template rotates.
			spr.Commands.Add(new CycleRotateCom(2000000000));
			var spr_anime_star = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fv.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_star.Add(new ScaleCom(fv));
			spr_anime_star.Add(new CycleRotateCom(2000000000));
			spr.Commands.Add(spr_anime_star);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_STAR_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_STAR_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_STAR_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_ARROW_POINT_1", 0));
			var spr_anime_arrow = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_arrow.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_arrow);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_ARROW_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_ARROW_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_ARROW_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_DIAMONDTICKTICK_POINT_1", 0));
			var spr_anime_diamondticktick = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_diamondticktick.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_diamondticktick);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_DIAMONDTICKTICK_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_DIAMONDTICKTICK_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_DIAMONDTICKTICK_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_HEXAGON_POINT_1", 0));
			var spr_anime_hexagon = new SwapCommandsCom(-1);
			fw1 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw1.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw1.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_hexagon.Add(new ScaleCom(fw1));
			spr.Commands.Add(spr_anime_hexagon);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_HEXAGON_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_HEXAGON_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_HEXAGON_POINT", spr);

			// Shuriken animation, the second rotating template, built like the star.
			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SHURIKEN_POINT_1", 0));
			spr.Commands.Add(new CycleRotateCom(2000000000));
			var spr_anime_shuriken = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fv.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_shuriken.Add(new ScaleCom(fv));
			spr_anime_shuriken.Add(new CycleRotateCom(2000000000));
			spr.Commands.Add(spr_anime_shuriken);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_SHURIKEN_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_SHURIKEN_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_SHURIKEN_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_SUN_POINT_1", 0));
			var spr_anime_sun = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_sun.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_sun);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_SUN_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_SUN_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_SUN_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_TICKTICK_POINT_1", 0));
			var spr_anime_ticktick = new SwapCommandsCom(-1);
			fw0 = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fw0.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fw0.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_ticktick.Add(new ScaleCom(fw0));
			spr.Commands.Add(spr_anime_ticktick);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_TICKTICK_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_TICKTICK_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_TICKTICK_POINT", spr);

			spr = new C_Particle();
			spr.Commands.Add(new FlipCom("SEQ_WAKUWAKU_POINT_1", 0));
			var spr_anime_wakuwaku = new SwapCommandsCom(-1);
			fv = new C_ParamFloat();
			j_ = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			fv.Add(0, new C_KeyFloat(1.0f, "Linear"));
			fv.Add(j_, new C_KeyFloat(0.0f, "Rigid"));
			spr_anime_wakuwaku.Add(new ScaleCom(fv));
			spr.Commands.Add(spr_anime_wakuwaku);
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			spr.Commands.Add(new AttachRefPosCom());
			res.Factory.AddParticle("EMT_ANIME_WAKUWAKU_POINT", spr);
			spr = new C_Particle();
			spr.Commands.Add(new GenerateCom("EMT_ANIME_WAKUWAKU_POINT", 0));
			spr.DyingTime = ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_NANO;
			res.Factory.AddParticle("GEN_ANIME_WAKUWAKU_POINT", spr);

			//スタンプ用
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Circle Point", "GEN_CIRCLE_POINT", "ParticleEffectElement\\EffectPen_Circle_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			// Stamps are registered in three groups: 1 for point stamps, 2 for line brushes and 3
			// for animated points. Each group name is a digit, the separator and a localized title
			// from MessageTable. setParticleEffectPluginResource strips the digit and separator
			// for display. Point stamps use the default lifetime in seconds and isContinuum false.
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Gradation Circle Point 02", "GEN_GRADATIONCIRCLE_POINT_02", "ParticleEffectElement\\EffectPen_GradationCircle_Point_02.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Gradation Circle Point", "GEN_GRADATIONCIRCLE_POINT", "ParticleEffectElement\\EffectPen_GradationCircle_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Square Point", "GEN_SQUARE_POINT", "ParticleEffectElement\\EffectPen_Square_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Gradation Square Point", "GEN_GRADATIONSQUARE_POINT", "ParticleEffectElement\\EffectPen_GradationSquare_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Heart Point", "GEN_HEART_POINT", "ParticleEffectElement\\EffectPen_Heart_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Gradation Heart Point", "GEN_GRADATIONHEART_POINT", "ParticleEffectElement\\EffectPen_GradationHeart_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Star Point", "GEN_STAR_POINT", "ParticleEffectElement\\EffectPen_Star_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Arrow Point", "GEN_ARROW_POINT", "ParticleEffectElement\\EffectPen_Arrow_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "DiamondTicktick Point", "GEN_DIAMONDTICKTICK_POINT", "ParticleEffectElement\\EffectPen_DaiaTicktick_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Hexagon Point", "GEN_HEXAGON_POINT", "ParticleEffectElement\\EffectPen_Hexagon_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Shuriken Point", "GEN_SHURIKEN_POINT", "ParticleEffectElement\\EffectPen_Shuriken_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Sun Point", "GEN_SUN_POINT", "ParticleEffectElement\\EffectPen_Sun_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Ticktick Point", "GEN_TICKTICK_POINT", "ParticleEffectElement\\EffectPen_Ticktick_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			res.Factory.AddStamp ("1" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameStamp"), "Wakuwaku Point", "GEN_WAKUWAKU_POINT", "ParticleEffectElement\\EffectPen_Wakuwaku_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LIFE_SEC);
			// Line brushes are the only stamps with isContinuum true. This makes
			// updateParticleSystems replay the whole stroke through procStroke instead of feeding
			// only its last point. They use the long lifetime.
			res.Factory.AddStamp ("2" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textEffectPenBrush"), "Circle Line", "GEN_CIRCLE_LINE", "ParticleEffectElement\\EffectPen_Circle_Line.png", true, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("2" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textEffectPenBrush"), "Gradation Circle Line 02", "GEN_GRADATIONCIRCLE_LINE_02", "ParticleEffectElement\\EffectPen_GradationCircle_Line_02.png", true, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("2" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textEffectPenBrush"), "Gradation Circle Line", "GEN_GRADATIONCIRCLE_LINE", "ParticleEffectElement\\EffectPen_GradationCircle_Line.png", true, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("2" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textEffectPenBrush"), "Square Line", "GEN_SQUARE_LINE", "ParticleEffectElement\\EffectPen_Square_Line.png", true, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("2" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textEffectPenBrush"), "Gradation Square Line", "GEN_GRADATIONSQUARE_LINE", "ParticleEffectElement\\EffectPen_GradationSquare_Line.png", true, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);

			// Animated stamps use the long lifetime, which matches the DyingTime of their
			// templates.
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Circle Point", "GEN_ANIME_CIRCLE_POINT", "ParticleEffectElement\\EffectPen_Anime_Circle_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Gradation Circle Point 02", "GEN_ANIME_GRADATIONCIRCLE_POINT_02", "ParticleEffectElement\\EffectPen_Anime_GradationCircle_Point_02.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Gradation Circle Point", "GEN_ANIME_GRADATIONCIRCLE_POINT", "ParticleEffectElement\\EffectPen_Anime_GradationCircle_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Square Point", "GEN_ANIME_SQUARE_POINT", "ParticleEffectElement\\EffectPen_Anime_Square_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Gradation Square Point", "GEN_ANIME_GRADATIONSQUARE_POINT", "ParticleEffectElement\\EffectPen_Anime_GradationSquare_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Heart Point", "GEN_ANIME_HEART_POINT", "ParticleEffectElement\\EffectPen_Anime_Heart_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Gradation Heart Point", "GEN_ANIME_GRADATIONHEART_POINT", "ParticleEffectElement\\EffectPen_Anime_GradationHeart_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Star Point", "GEN_ANIME_STAR_POINT", "ParticleEffectElement\\EffectPen_Anime_Star_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Arrow Point", "GEN_ANIME_ARROW_POINT", "ParticleEffectElement\\EffectPen_Anime_Arrow_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime DiamondTicktick Point", "GEN_ANIME_DIAMONDTICKTICK_POINT", "ParticleEffectElement\\EffectPen_Anime_DaiaTicktick_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Hexagon Point", "GEN_ANIME_HEXAGON_POINT", "ParticleEffectElement\\EffectPen_Anime_Hexagon_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Shuriken Point", "GEN_ANIME_SHURIKEN_POINT", "ParticleEffectElement\\EffectPen_Anime_Shuriken_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Sun Point", "GEN_ANIME_SUN_POINT", "ParticleEffectElement\\EffectPen_Anime_Sun_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Ticktick Point", "GEN_ANIME_TICKTICK_POINT", "ParticleEffectElement\\EffectPen_Anime_Ticktick_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
			res.Factory.AddStamp ("3" + ParticleElementDefines.STMP_GRP_SEP_FOR_ALIGN + MessageTable.get("textParticleGroupNameAnime"), "Anime Wakuwaku Point", "GEN_ANIME_WAKUWAKU_POINT", "ParticleEffectElement\\EffectPen_Anime_Wakuwaku_Point.png", false, ParticleElementDefines.DEFAULT_DURATION_OF_LONGLIFE_SEC);
		}
		/// <summary>
		/// Renders one frame. First the input is copied onto the output through bg_vertex, or the
		/// output is cleared when there is no input. Next every particle system is advanced with
		/// Proc. Last, all systems are composited through drawParticleSystems. Systems must already
		/// have been created and bound by updateParticleSystems through onPreDraw.
		/// </summary>
		protected virtual void procAndRender(Texture input, TargetTexture output, DrawSchedule info, DrawArg.DestColorOp color_op, bool is_customColorOp) {
			int i;
			C_ParticleSystem part_sys;
			ParamStrokeCollection dig_ink_prop;
			long oldTime;
	
			if (input != null) {
				var draw_arg = new DrawArg();
				draw_arg.Vertex = bg_vertex;
				draw_arg.RenderingTarget = output;
				draw_arg.Texture0 = input;
				Drawing.Draw(draw_arg);
			} else {
				Drawing.clearRenderTarget(output);
			}
			
			// The stroke collection is opened with startReference and closed in the finally block,
			// so endReference runs even when a Proc call throws.
			dig_ink_prop = DigitalInkPropertySetting.getParamStrokeCollectionFromParamList(ParamList);
			
			try {
				dig_ink_prop.startReference();

				for (i = 0; i < particle_systems.Count; i++) {
					part_sys = particle_systems[i];
					if (info.state == PlayState.PAUSE) {
						// While paused, system 0 always takes the else branch, as does any system
						// whose guid was recorded for pause. Those systems are stepped at
						// pausedRenderTime instead of the schedule's time. Example: with
						// pausedRenderTime 1000 and OneFrameTime 33, three paused renders step
						// them at 1000, 1033 and 1066, while the other systems keep receiving
						// info.renderTime.
						if(i != 0 && !dig_ink_prop.procRecordInfoGuidWhenPause.Contains(part_sys.guid)) {
							part_sys.Proc(info);
						}else {
							// renderTime is swapped only around this single call and then
							// restored, so later systems and the caller still see the schedule's
							// own time.
							oldTime = info.renderTime;
							info.renderTime = pausedRenderTime;
							part_sys.Proc(info);
							info.renderTime = oldTime;
						}
					}else {
						part_sys.Proc(info);
						// During play, the pause list is emptied, so guids recorded during one
						// pause do not carry over into the next.
						dig_ink_prop.procRecordInfoGuidWhenPause.Clear();
					}
				}
			} finally {
				dig_ink_prop.endReference();
			}
			
			if (info.state == PlayState.PAUSE) {
				// Advancing after the loop means every paused system in this frame saw the same
				// time, and the next paused frame moves one frame later.
				pausedRenderTime += SourceElement.OneFrameTime;
			}
			
			drawParticleSystems(input, output, color_op, is_customColorOp);
		}
		/// <summary>
		/// Overload for callers that do not use a custom color operation; it forwards with
		/// is_customColorOp false.
		/// </summary>
		protected virtual void procAndRender(Texture input, TargetTexture output, DrawSchedule info, DrawArg.DestColorOp color_op) {
			procAndRender(input, output, info, color_op, false);
		}
		
		/// <summary>
		/// Replaces the background rectangle at the new source size. Existing particle systems keep
		/// the width and height they were constructed with.
		/// </summary>
		protected override void onSourceResized(int new_width, int new_height) {
			if (bg_vertex != null) {
				bg_vertex.Dispose();
				bg_vertex = null;
			}
			bg_vertex = Drawing.CreateRectVertex(1, new_width, new_height);
		}
		/// <summary>
		/// Synchronizes the particle systems with the stroke records at the schedule's time and
		/// returns the property in effect. For each drawn record, it finds the system bound by
		/// guid, or creates one. It feeds that system stroke points and schedules its death when
		/// the record ages or is erased. Unclaimed systems are then removed, and the pointer system
		/// is updated from the mouse state.
		/// </summary>
		ParticleProperty updateParticleSystems(DrawSchedule schedule) {
			var prop = (ParticleProperty)ParticlePropertySetting.getSetting(ParamList, SourceElement, schedule.renderTime);
			var record_list = ParticlePropertySetting.getRecordList(ParamList, prop, schedule.isSeeked, schedule.renderTime);
			var dig_ink_prop = DigitalInkPropertySetting.getParamStrokeCollectionFromParamList(ParamList);
			float width = (float)SourceElement.Width, height = (float)SourceElement.Height;
			long one_frame_time = SourceElement.OneFrameTime;
			var sys_num = particle_systems.Count;
			ParamStrokeCollection.ParticleInfo paramInfo;
			// The flag array is sized before any system is appended this frame. New systems
			// therefore fall outside the deletion scan and always survive their first frame.
			bool[] catchedFlagList = new bool[sys_num];
			// Pre-marking index 0 keeps the pointer system out of the deletion list. It also
			// requires the list to be non-empty, which OnCreateInstanceResource ensures.
			catchedFlagList[0] = true;

			try {
				dig_ink_prop.startReference();
				foreach(var record in record_list) {
					// Records that have not started drawing neither claim a system nor create one.
					if(record.strokeState == ParamStrokeCollection.RecordInfo.StrokeState.BeforeDraw)
						continue;
					C_ParticleSystem tSys_ = null;
					// A record already declared dead skips the lookup. Its system's flag stays
					// false, so the system enters the deletion pass and is removed once ready to
					// die, or on a seek.
					if(!record.particleInfo.declaredDead) {
						for(int i = 0; i < sys_num; i++) {
							// Linear search by guid; the first matching system is taken and marked
							// as claimed.
							if(record.particleInfo.bindParticleSystemGuid == particle_systems[i].guid) {
								tSys_ = particle_systems[i];
								catchedFlagList[i] = true;
								break;
							}
						}
					}
					if (tSys_ != null){
						var isNeedDie = false;
						var dieTimeNano = (long)0;
						/*バインドしているパーティクルシステム*/
						paramInfo = record.particleInfo;
						if(!paramInfo.declaredDead) {
							// The remaining life is durationOfLife - renderTime + eraseEndTime,
							// clamped at 0. Example: a life of 2000 with erasing ended at 5000
							// leaves 500 at time 6500. At 7500 the result would be -500, so 0 is
							// used.
							switch(record.strokeState) {
								// While erasing, only continuum records die; a point stamp keeps
								// living.
								case ParamStrokeCollection.RecordInfo.StrokeState.Erasing:
									if(paramInfo.isContinuum) {
										isNeedDie = true;
										dieTimeNano = Math.Max(paramInfo.durationOfLife - schedule.renderTime + record.eraseEndTime, 0);
									}
									break;
								// Aging records die whether or not they are continuum, using the
								// same remaining-life formula.
								case ParamStrokeCollection.RecordInfo.StrokeState.Aging:
									isNeedDie = true;
									dieTimeNano = Math.Max(paramInfo.durationOfLife - schedule.renderTime + record.eraseEndTime, 0);
									break;
								// Erased records die at once with zero remaining time.
								case ParamStrokeCollection.RecordInfo.StrokeState.Erased:
									isNeedDie = true;
									dieTimeNano = 0;
									break;
							}
						}
						// On a seek, the system is reset and rebuilt from the record's start. This
						// is skipped when it would die with nothing left, so an expired stroke is
						// not briefly redrawn.
						if(schedule.isSeeked) {
							tSys_.Reset();
							if(!(dieTimeNano == 0 && isNeedDie)) {
								//残寿命0ではないとき、もしくは必ず死ぬタイプのパーティクルでないときに、描画開始時刻にスタンプを登録する。
								tSys_.AddStamp(record.particleInfo.Name, record.drawStartTime);
								if(record.particleInfo.isContinuum) {
									procStroke(tSys_, record, schedule);
								}
							}
						}
						// The last stroke point is fed every frame for point stamps. For continuum
						// records it is fed in every state except Drew.
						if(!record.particleInfo.isContinuum || record.strokeState != ParamStrokeCollection.RecordInfo.StrokeState.Drew) {
							procLastPoint(tSys_, record, schedule);
						}

						// Setting declaredDead makes later frames skip this record's lookup, which
						// hands the dying system over to the deletion pass below.
						if(isNeedDie) {
							tSys_.Die(schedule.renderTime, dieTimeNano);
							record.particleInfo.declaredDead = true;
						}

						continue;
					}


					//バインドしていないパーティクル

					if(record.strokeState != ParamStrokeCollection.RecordInfo.StrokeState.Erased && !record.particleInfo.declaredDead) {

						//前フレームまでは描かれておらず、かつ現在の残存度が０でない時

						particle_systems.Add(new C_ParticleSystem(C_ParticleSystem.PROJECTION_TYPE.ORTHO, width, height, one_frame_time, ParticleEffectPluginRes.Factory));
						// The new system uses the same projection, size, frame time and factory as
						// the pointer system. Its guid is stored in the record so the next frame
						// finds it as bound. It is stamped at the record's drawStartTime, not at
						// the current time.
						var sys_ = particle_systems[particle_systems.Count - 1];
						sys_.AddStamp(record.particleInfo.Name, record.drawStartTime);
						record.particleInfo.bindParticleSystemGuid = sys_.guid;
						// A record first met outside the Aging state is fed normally: a continuum
						// record replays its stroke, and a point stamp takes its last point.
						if(record.strokeState != ParamStrokeCollection.RecordInfo.StrokeState.Aging) {
							if(record.particleInfo.isContinuum) {
								procStroke(sys_, record, schedule);
							}else {
								procLastPoint(sys_, record, schedule);
							}
						}else {
							// A record first met while already Aging is fed once and then killed
							// immediately. Its dying time is computed with the same formula as
							// above but without the clamp at 0.
							paramInfo = record.particleInfo;
							var duratinOfLife = paramInfo.durationOfLife;
							var dyingTime = duratinOfLife - schedule.renderTime + record.eraseEndTime;
							if(paramInfo.isContinuum) {
								procStroke(sys_, record, schedule);
							}else {
								// isSeeked is forced to true only for the Proc call made inside
								// procLastPoint, then restored, so the rest of this frame still
								// sees the real flag.
								var tmp_b = schedule.isSeeked;
								schedule.isSeeked = true;
								procLastPoint(sys_, record, schedule);
								schedule.isSeeked = tmp_b;
							}
							sys_.Die(schedule.renderTime, dyingTime);
							record.particleInfo.declaredDead = true;
						}
					}

				}

				// Only systems that existed at the start of the frame and were not claimed by any
				// record are candidates.
				var deleteList = new List<C_ParticleSystem>();
				for(int i = 0; i < sys_num; i++) {
					if(!catchedFlagList[i])
						deleteList.Add(particle_systems[i]);
				}
				
				foreach(var sys_ in deleteList) {
					// A dying system is kept until IsReadyToDie reports true, so its fade can
					// finish, except on a seek, where it is dropped at once. An unclaimed system
					// that is not dying is reset and removed immediately.
					if(sys_.IsDying()) {
						if(sys_.IsReadyToDie() || schedule.isSeeked) {
							sys_.Reset();
							particle_systems.Remove(sys_);
						}
					}else {
						sys_.Reset();
						particle_systems.Remove(sys_);
					}
				}

				// The pointer system is restamped at the current time after a seek or whenever the
				// selected particle name changes.
				if(schedule.isSeeked || selectedParticleName.CompareTo(prop.selectedParticleInfo.Name) != 0) {
					particle_systems[0].Reset();
					particle_systems[0].AddStamp(prop.selectedParticleInfo.Name, schedule.renderTime);
				}
				selectedParticleName = prop.selectedParticleInfo.Name;

				// While not paused, pausedRenderTime follows renderTime, so a pause starts its
				// separate clock from the last played time.
				if(schedule.state != PlayState.PAUSE) {
					pausedRenderTime = schedule.renderTime;
				}
			}finally {
				// Paired with startReference above and runs even if the loop throws.
				dig_ink_prop.endReference();
			}

			/*マウスポインタ用　最初に作った唯一のインスタンス*/
			var ins = particle_systems[0].InstanceInfo;
			// Mouse Y grows downward while particle space grows upward, so it is flipped against
			// the source height. Example: with height 720, a mouse Y of 100 becomes 620. The size
			// scale is prop.size divided by ParticleProperty.DefaultSize.
			var mousex = (float)prop.mousePosition.X;
			var mousey = (float)(height - (float)prop.mousePosition.Y);
			setInstanceInfo(ins, mousex, mousey, prop.mousePressure, (float)(prop.size / ParticleProperty.DefaultSize), prop.selectedParticleInfo.viewMode.mode);
			// setInstanceInfo has just set transparency from pressure; here it is overwritten with
			// the pointer opacity, and the branch below may overwrite it again.
			ins.Transparency = (float)prop.mousePointerOpacity;

			// When the opacity is not the no-press value, transparency becomes pressure times two,
			// capped at 1. For example, 0.3 gives 0.6 and 0.7 gives 1.0. Continuum mode is
			// switched on, and the system restamped, only on the change from off to on.
			if(prop.mousePointerOpacity != ParticleProperty.MousePointerOpacityNoPressValue) {
				var v = prop.mousePressure * 2;
				if (v > 1)
					v = 1;
				ins.Transparency = v;
				if(!ins.IsContinuumEnable()) {
					ins.SetContinuumEnable(true);
					particle_systems[0].Reset();
					particle_systems[0].AddStamp(prop.selectedParticleInfo.Name, schedule.renderTime);
				}
			}else {
				// On release, continuum mode is switched off and the system restamped, but only if
				// it was on, so an idle pointer is not reset every frame.
				if(ins.IsContinuumEnable()) {
					ins.SetContinuumEnable(false);
					particle_systems[0].Reset();
					particle_systems[0].AddStamp(prop.selectedParticleInfo.Name, schedule.renderTime);
				}
			}

			// onPreDraw stores this value in currentProperty for drawParticleSystems.
			return prop;
		}
		/// <summary>
		/// Draws every system into output with one shared DrawArg. It uses the color shader with c0
		/// set to white, Max alpha blending and linear filtering. Stroke systems are drawn first
		/// and the pointer system last, only when the pointer is visible.
		/// </summary>
		void drawParticleSystems(Texture input, TargetTexture output, DrawArg.DestColorOp color_op, bool is_customColorOp) {
			int j;
			var vs = new List<Vector4>();
			var draw_arg = new DrawArg {
				destColorOp = color_op,
				destAlphaOp = DrawArg.DestAlphaOp.Max,
				PixelShader = ParticleEffectPluginRes.ColorShader,
				PixelShaderConstant = vs,
			};
			// Multiplying each texel by (1,1,1,1) leaves it unchanged, so colour comes from the
			// particle textures and instance settings alone.
			vs.Add(new Vector4(1.0f, 1.0f, 1.0f, 1.0f));
			draw_arg.TextureFilter = TextureFiltering.Linear;
			draw_arg.RenderingTarget = output;

			for(j = 0; j < particle_systems.Count; j++) {
				// Only system 0 has IsMousePointer set, which skips it here so it can be drawn
				// once after the stroke systems.
				if(!particle_systems[j].InstanceInfo.IsMousePointer) {
					particle_systems[j].Draw(draw_arg, is_customColorOp);
				}
			}

			/*マウスポインタ用　最初に作った唯一のインスタンス*/
			if (currentProperty.mousePointerIsVisible) {
				// Drawn after the loop so the pointer particle is composited after every stroke
				// particle.
				particle_systems[0].Draw(draw_arg, is_customColorOp);
			}

		}
		/// <summary>
		/// Copies a position, pressure, size and view mode into an instance. Velocity is the change
		/// from the previous reference position. It is computed only when a velocity already exists
		/// or the old position is non-zero, so the first placement from the origin does not create
		/// a huge jump. Example: from (100,200) to (110,200), the velocity becomes (10,0).
		/// </summary>
		void setInstanceInfo(C_InstanceInfo ins, float x, float y, float pressure, float pScale, TemplateViewModeList mode) {
			float pressure0_2;
			var refVel = ins.RefVel;
			if (!(refVel.x == 0 && refVel.y == 0 && refVel.z == 0) || ins.RefPos.IsZero() == false) {
				ins.RefVel.x = x - ins.RefPos.x;
				ins.RefVel.y = y - ins.RefPos.y;
			}
			ins.RefPos.x = x;
			ins.RefPos.y = y;
			// Transparency is pressure times two, capped at 1, so half pressure or more is fully
			// opaque.
			pressure0_2 = pressure * 2;
			if (pressure0_2 > 1)
				pressure0_2 = 1;
			ins.Transparency = pressure0_2;
			// Size comes from ParticleProperty.GetSizeTingedPressure using the width scale, the
			// source dimensions and the raw pressure.
			ins.Size = (float)ParticleProperty.GetSizeTingedPressure(pScale, SourceElement.Width, SourceElement.Height, pressure);

			// A mode not listed here leaves both flip flags as they were.
			switch(mode) {
				case TemplateViewModeList.Default:
					ins.VerticalFlip = false;
					ins.HorizontalFlip = false;
					break;
				case TemplateViewModeList.FlipHorizontal:
					ins.VerticalFlip = true;
					ins.HorizontalFlip = false;
					break;
				case TemplateViewModeList.FlipVertical:
					ins.VerticalFlip = false;
					ins.HorizontalFlip = true;
					break;
			}
		}
		/// <summary>
		/// Feeds one system the last point of the record's last stroke. Aging records read
		/// recordCollection, converted twice; others read nowStateCollection. Y is flipped against
		/// the source height as for the mouse. If the collection has no strokes, the system is not
		/// advanced at all.
		/// </summary>
		void procLastPoint(C_ParticleSystem sys, ParamStrokeCollection.RecordInfo record, DrawSchedule schedule) {
			StrokeCollection consScheColl;
			if (record.strokeState == ParamStrokeCollection.RecordInfo.StrokeState.Aging) {
				consScheColl = record.recordCollection.ConvertToStrokeCollection().ConvertToStrokeCollection();
			} else {
				consScheColl = record.nowStateCollection.ConvertToStrokeCollection();
			}
			int strokeCount = consScheColl.Count;
			if (strokeCount != 0) {
				int pointCount = consScheColl[strokeCount - 1].StylusPoints.Count;
				float x = 0;
				float y = 0;
				if (pointCount != 0) {
					x = (float)consScheColl[strokeCount - 1].StylusPoints[pointCount - 1].X;
					y = (float)(SourceElement.Height - (float)consScheColl[strokeCount - 1].StylusPoints[pointCount - 1].Y);
				}
				// A record whose start and end times are equal is handled separately. The instance
				// is marked as drawn-when-paused, with one sample at frame 1, the first time only.
				// Proc is then run ten DELTA_TIME steps past the current render time, and the
				// schedule's time is restored afterwards.
				if (record.drawStartTime == record.drawEndTime) {
					if (sys.InstanceInfo.IsDrawnWhenPaused == false) {
						sys.InstanceInfo.IsDrawnWhenPaused = true;
						sys.InstanceInfo.SamplingCount = 1;
						sys.InstanceInfo.CurrentFrameNo = 1;
					}
					setInstanceInfo(sys.InstanceInfo, x, y, consScheColl[strokeCount - 1].StylusPoints[pointCount - 1].PressureFactor, (float)(consScheColl[strokeCount - 1].DrawingAttributes.Width / ParticleProperty.DefaultSize), record.particleInfo.viewMode.mode);
					var t = schedule.renderTime;
					schedule.renderTime = ParticleElementDefines.DELTA_TIME * 10 + t;
					sys.Proc(schedule);
					schedule.renderTime = t;
				} else {
					// A record with a real duration is stepped at the schedule's own time.
					setInstanceInfo(sys.InstanceInfo, x, y, consScheColl[strokeCount - 1].StylusPoints[pointCount - 1].PressureFactor, (float)(consScheColl[strokeCount - 1].DrawingAttributes.Width / ParticleProperty.DefaultSize), record.particleInfo.viewMode.mode);
					sys.Proc(schedule);
				}
			}
		}
		/// <summary>
		/// Replays a continuum stroke from the first recorded stroke's points. For a timed stroke,
		/// the replay clock starts at drawStartTime and steps one frame per point it uses, stopping
		/// once it reaches the earlier of drawEndTime and the render time. A stroke with no
		/// duration is instead sampled every tenth point, spread over the particle lifetime.
		/// </summary>
		void procStroke(C_ParticleSystem sys, ParamStrokeCollection.RecordInfo record, DrawSchedule schedule) {
			float x, y;
			long time, step;
			int index;
			CustomStylusPoint point;
			int m;
			int j, samplingCount;
			float lastX = float.NaN, lastY = float.NaN;
			var t0 = record.drawStartTime;
			var t1 = record.drawEndTime;
			if (t0 != t1) {
				time = t0;
				var t2 = Math.Min(t1, schedule.renderTime);
				for (m = 0; m < record.recordCollection[0].CustomStylusPoints.Count; m++) {
					point = record.recordCollection[0].CustomStylusPoints[m];
					// A point is used only if its PlotTime is not before the replay clock, and
					// Proc runs at the clock value, not at PlotTime. Example with a frame of 33
					// and start 1000, for points plotted at 990, 1010, 1020 and 1100: 990 is
					// skipped, 1010 runs at 1000, 1020 is skipped and 1100 runs at 1033.
					if (time <= point.PlotTime) {
						x = (float)point.X;
						y = (float)(SourceElement.Height - (float)point.Y);
						// A point at the same position as the previous one is not sent to Proc,
						// but it still advances the replay clock.
						if (x != lastX || y != lastY) {
							setInstanceInfo(sys.InstanceInfo, x, y, point.PressureFactor, (float)(record.recordCollection[0].drawingAttributes.Width / ParticleProperty.DefaultSize), record.particleInfo.viewMode.mode);
							var t3 = schedule.renderTime;
							schedule.renderTime = time;
							sys.Proc(schedule);
							schedule.renderTime = t3;
						}
						lastX = x;
						lastY = y;
						time += SourceElement.OneFrameTime;
					}
					if (t2 <= time) {
						break;
					}
				}
			} else {
				// Every tenth point is sampled. Example: 45 points give 4 samples at indices 0,
				// 10, 20 and 30. A lifetime of 2000 then gives a step of 500, so Proc runs at
				// drawStartTime, +500, +1000 and +1500, with CurrentFrameNo set to the sample
				// index.
				samplingCount = record.recordCollection[0].CustomStylusPoints.Count / 10;
				step = (long)((double)record.particleInfo.durationOfLife / samplingCount);
				sys.InstanceInfo.IsDrawnWhenPaused = true;
				sys.InstanceInfo.SamplingCount = samplingCount;
				time = record.drawStartTime;
				for (j = 0, index = 0; j < samplingCount; j++, index += 10) {
					point = record.recordCollection[0].CustomStylusPoints[index];
					x = (float)point.X;
					y = (float)(SourceElement.Height - (float)point.Y);
					if (x != lastX || y != lastY) {
						setInstanceInfo(sys.InstanceInfo, x, y, point.PressureFactor, (float)(record.recordCollection[0].drawingAttributes.Width / ParticleProperty.DefaultSize), record.particleInfo.viewMode.mode);
						var t4 = schedule.renderTime;
						schedule.renderTime = time;
						sys.InstanceInfo.CurrentFrameNo = j;
						sys.Proc(schedule);
						schedule.renderTime = t4;
					}
					lastX = x;
					lastY = y;
					time += step;
				}
			}
			// If the stroke has already ended before the current render time, the system is caught
			// up from drawEndTime to now in one AdvanceAfterAddStamp call.
			var t5 = record.drawEndTime;
			if (t5 <= schedule.renderTime) {
				sys.AdvanceAfterAddStamp(t5, schedule.renderTime);
			}
		}
		/// <summary>
		/// Holds no setup. Resources arrive through CreatePluginResource, SetPluginResource and
		/// OnCreateInstanceResource.
		/// </summary>
		public ParticleEffectElement() { }
		//////////////////////////////////////////////////
		public override PluginResource CreatePluginResource() {
			// Builds the shared resource with the copy and color shaders. It fills the factory
			// through the virtual createFactory, so a subclass override takes effect here.
			var ret = new ParticleEffectElementResource();
			String strShader1, strShader2;
			strShader1 = @"   ps_1_3                                                      
                                                                            
                tex         t0                                              
                mov         r0, t0                                          
               ";
			strShader2 = @"   ps_1_3                                                         
                                                                                        
                        tex         t0                                                  
                        mul         r0, c0, t0                                          
                    ";
			ret.CopyShader = new PixelShader(strShader1);
			ret.ColorShader = new PixelShader(strShader2);
			this.createFactory(ret);
			return ret;
		}
		
		/// <summary>
		/// Always passes true for is_effectPen when rebuilding the parameter list from the shared
		/// factory.
		/// </summary>
		public override void SetPluginResource(PluginResource res) {
			this.setParticleEffectPluginResource(res, true);
		}

		/// <summary>
		/// Creates the per-instance state: the background vertex at source size and a new list
		/// holding only the pointer system, flagged with IsMousePointer. It reads
		/// ParticleEffectPluginRes.Factory, so SetPluginResource must have run first. The state is
		/// then marked Created.
		/// </summary>
		public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) {
			int width, height;
			long oneFrameTime;
			width = SourceElement.Width;
			height = SourceElement.Height;
			oneFrameTime = SourceElement.OneFrameTime;
			bg_vertex = Drawing.CreateRectVertex(1, width, height);
			particle_systems = new List<C_ParticleSystem>();
			particle_systems.Add(new C_ParticleSystem(C_ParticleSystem.PROJECTION_TYPE.ORTHO, width, height, oneFrameTime, ParticleEffectPluginRes.Factory));
			particle_systems[0].InstanceInfo.IsMousePointer = true;
			InstanceResourceState = ResourceState.Created;
		}
		
		/// <summary>
		/// Releases the background vertex and marks the state None. The particle system list is
		/// left as it is.
		/// </summary>
		public override void OnClearInstanceResource() {
			if (bg_vertex != null) {
				bg_vertex.Dispose();
				bg_vertex = null;
			}
			InstanceResourceState = ResourceState.None;
		}

		/// <summary>
		/// Runs the per-frame synchronization and caches the returned property, which
		/// drawParticleSystems reads when procAndRender draws.
		/// </summary>
		public override void onPreDraw(DrawSchedule next_schedule) {
			currentProperty = updateParticleSystems(next_schedule);
		}

		/// <summary>
		/// Forwards to the base class only; bg_vertex is released through OnClearInstanceResource
		/// or deleteRectVertex.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
		}
	}
}
