/*
 * Draws a status plate beside each occupied lobby bar on the loadout page. Refresh reads each of
 * the four bars, records its occupant, whether it is ready and its text from TeamNetwork, and
 * reports whether anything changed. Present then uses that state: it creates the label by cloning
 * the watermark text, sizes a backing plate with rules, and positions it above the compare row.
 * Refresh must fill Bar, Root, Ready and Text first, because Present skips seats without them.
 * Clear destroys all labels and the shared sprite. Errors are caught per seat and logged once
 * through Warn.
 */
using System;
using CellMenu;
using SNetwork;
using TMPro;
using UnityEngine;

namespace TeamModVersions;

// A network status line beside each occupied lobby bar of the loadout page,
// cloned from the watermark text. Present() either shows or hides each label.
internal sealed class LobbyNetworkHud{
    /// <summary>
    /// A 1×1 white sprite shared by every plate and rule, created on first Attach and destroyed in
    /// Clear.
    /// </summary>
    Sprite square;
    /// <summary>
    /// Only four seats exist, so lobby bars past index 3 are ignored.
    /// </summary>
    readonly Seat[] seats=[new(),new(),new(),new()];
    sealed class Seat{
      internal CM_PlayerLobbyBar Bar;internal Transform Root;internal ulong Id;
      /// <summary>
      /// Rendered is the text last laid out. State is the last logged state, used to suppress
      /// repeated logs. HadChip records that the label was placed on the compare row at least once.
      /// </summary>
      internal bool Bot,Local,Ready,Warned,HadChip;internal string Text,Rendered,State;
      internal TextMeshPro Label;
      internal Transform Plate;
      internal void Reset(){
        // The object is deactivated first because Unity's Destroy only takes effect at the end of
        // the frame. Its plate and rules are children and go with it.
        if(Label!=null){Label.gameObject.SetActive(false);UnityEngine.Object.Destroy(Label.gameObject);}
        Label=null;Plate=null;
        Root=null;Bar=null;Text=Rendered=State=null;
        // Warned is cleared so a new occupant can log one warning again. Id, Bot and Local are
        // left for Refresh to overwrite.
        Ready=Warned=HadChip=false;
      }
    }
    internal void Clear(){
      foreach(var seat in seats)seat.Reset();
      // The sprite is destroyed only after every label is gone; Attach recreates it when needed.
      if(square!=null)UnityEngine.Object.Destroy(square);square=null;
    }
    /// <summary>
    /// Text is fetched when dataDue is true or the seat has none yet, which is once after each
    /// reset.
    /// </summary>
    internal bool Refresh(CM_PageLoadout page,TeamNetwork network,bool dataDue){
        var bars=page.m_playerLobbyBars;var changed=false;
        for (int i=0;i<seats.Length;i++){var seat=seats[i];
            try{var bar=bars is not null&&i<bars.Length?bars[i]:null;var root=bar?.m_hasPlayerRoot;
                // An empty bar resets its seat, and this counts as a change only if the seat had a
                // bar.
                if(bar==null||root==null||!root.activeInHierarchy){changed|=seat.Bar!=null;seat.Reset();continue;}
                // The occupant is resolved from the bar's slot when the slot manager
                // is available; bar.m_player is the fallback.
                var slotManager=SNet.Slots;var slotIndex=bar.m_playerSlotIndex;
                // The slot index is range-checked against the four seats before the slot manager
                // is asked.
                var player=slotManager!=null&&slotIndex>=0&&slotIndex<seats.Length
                    ?slotManager.GetPlayerInSlot(slotIndex) : bar.m_player;
                if(player==null){changed|=seat.Bar!=null;seat.Reset();continue;}
                var bot=player.IsBot;var local=!bot&&player.IsLocal;var id=bot?0UL:player.Lookup;
                // A different bar, root or occupant destroys the old label so Present builds a
                // fresh one.
                if(seat.Bar!=bar||seat.Root!=root.transform||seat.Id!=id||seat.Bot!=bot||seat.Local!=local){seat.Reset();seat.Bar=bar;seat.Root=root.transform;seat.Id=id;seat.Bot=bot;seat.Local=local;changed=true;}
                var intro=bar.m_introDone;var graphic=bar.m_weaponsHeaderText;
                // The bar counts as ready once its intro is done or its weapons header is drawn
                // with nonzero alpha.
                var header=graphic!=null&&graphic.isActiveAndEnabled&&graphic.renderer.enabled
                    &&graphic.color.a>0;
                changed|=seat.Ready!=(intro||header);seat.Ready=intro||header;
                if(dataDue||seat.Text==null)seat.Text=network.SlotText(id,local,bot);
            }catch(Exception exception){seat.Ready=false;Warn(seat,i,"read",exception);}}
        return changed;
    }
    static void Warn(Seat seat,int index,string stage,Exception exception){
      if(!seat.Warned)Plugin.Logger.LogWarning($"[槽位网络] 第{index+1}栏 {stage}: {exception}");
      seat.Warned=true;
    }
    /// <summary>
    /// Logs only transitions, not the same state repeated every frame.
    /// </summary>
    static void State(Seat seat,int index,string state){
      if(seat.State==state)return;Plugin.Logger.LogInfo($"[槽位网络] 第{index+1}栏 {state}");
      seat.State=state;
    }
    static Color Tint(int rgb,float alpha=1)
        =>new Color(((rgb>>16)&255)/255f,((rgb>>8)&255)/255f,(rgb&255)/255f,alpha);
    // One rule along the top edge of a plate; the tab is a short accent at its
    // left end.
    static void Rule(
      SpriteRenderer plate,Transform parent,Sprite sprite,int layer,bool tab,bool bot
    ){
      var width=tab?FieldTerminalTheme.TabWidth:1f;const float height=FieldTerminalTheme.RuleHeight;
      var o=new GameObject(tab?"ChannelTab":"HeaderRule"){layer=layer};var t=o.transform;
      t.SetParent(parent,false);
      // The plate is a unit square centred on its origin, so (width-1)/2 puts the rule's left edge
      // at -0.5. A width of 0.25 spans -0.5 to -0.125, and (1-height)/2 puts the rule's top at the
      // plate's top edge.
      t.localPosition=new Vector3((width-1)/2,(1f-height)/2,0);t.localScale=new Vector3(width,height,1);
      var r=o.AddComponent<SpriteRenderer>();r.sprite=sprite;
      // Only a tab for a non-bot seat takes the accent; the full-width rule is drawn at 40% alpha.
      r.color=Tint(tab&&!bot?FieldTerminalTheme.Accent:FieldTerminalTheme.Quiet,tab?1:0.4f);
      r.sortingLayerID=plate.sortingLayerID;r.sortingOrder=plate.sortingOrder+(tab?2:1);
    }
    void Attach(Seat seat,TextMeshPro template,int slot){
      // The Object-typed template is cloned under the seat root, and the result is re-wrapped from
      // its native pointer as TextMeshPro.
      var clone=UnityEngine.Object.Instantiate((UnityEngine.Object)template,seat.Root,false);
      var label=seat.Label=new TextMeshPro(clone.Pointer);try{
        // The label starts hidden, and Present shows it only after it is positioned.
        label.gameObject.SetActive(false);
        label.gameObject.name=$"ConflictModList_Network_{slot}";label.enabled=true;label.renderer.enabled=true;
        label.fontStyle&=~FontStyles.UpperCase;label.enableAutoSizing=false;
        label.fontSize=FieldTerminalTheme.Type;label.richText=true;label.enableWordWrapping=false;
        label.overflowMode=TextOverflowModes.Overflow;label.color=Color.white;
        label.margin=Vector4.zero;label.alignment=TextAlignmentOptions.BottomLeft;
        label.outlineColor=new Color32(FieldTerminalTheme.OutlineGray,FieldTerminalTheme.OutlineGray,FieldTerminalTheme.OutlineGray,255);label.outlineWidth=FieldTerminalTheme.OutlineWidth;

        // With the pivot at bottom-left, localPosition sets the label's lower-left corner.
        var current=label.rectTransform;current.anchorMin=current.anchorMax=new Vector2(0.5f,0.5f);current.pivot=Vector2.zero;
        var plateObject=new GameObject("NetworkPlate");plateObject.transform.SetParent(current,false);
        plateObject.layer=label.gameObject.layer;
        var sprite=plateObject.AddComponent<SpriteRenderer>();
        if(square==null)square=Sprite.Create(Texture2D.whiteTexture,new Rect(0,0,1,1),new Vector2(.5f,.5f),1,0,SpriteMeshType.FullRect);
        sprite.sprite=square;sprite.color=Tint(FieldTerminalTheme.Base,FieldTerminalTheme.Opacity);
        sprite.sortingLayerID=label.renderer.sortingLayerID;
        sprite.sortingOrder=label.renderer.sortingOrder;
        // Backdrop, then the rules, then the glyphs on top.
        label.renderer.sortingOrder=sprite.sortingOrder+3;seat.Plate=plateObject.transform;
        Rule(sprite,seat.Plate,square,plateObject.layer,false,seat.Bot);
        Rule(sprite,seat.Plate,square,plateObject.layer,true,seat.Bot);
      }catch{label.gameObject.SetActive(false);UnityEngine.Object.Destroy(label.gameObject);seat.Label=null;seat.Plate=null;throw;}
    }
    internal void Present(LobbyButtons buttons,Camera camera){
        for (int i=0;i<seats.Length;i++){var seat=seats[i];
            if(seat.Bar==null||seat.Root==null)continue;
            // The label is hidden until Refresh reports the bar ready and has text for it.
            try{if (!seat.Ready||seat.Text==null){if(seat.Label!=null&&seat.Label.gameObject.activeSelf)seat.Label.gameObject.SetActive(false);State(seat,i,"waiting-equipment");continue;}
                var layer=GuiManager.WatermarkLayer;
                var watermark=layer?.m_watermark?.m_watermarkText;
                // The watermark is needed only to create the label, not once the label exists.
                if(seat.Label==null&&watermark==null){State(seat,i,"waiting-watermark");continue;}
                // The label sits just above the compare row when it resolves;
                // otherwise it keeps its last row position, or falls back to
                // the watermark's position if it never had one.
                var resolved=buttons.CompareRect(i,seat.Bar,seat.Bot,out var controlTransform,out var controlRect,out var controlScale);
                var rowReady=resolved&&controlTransform!=null;
                // Waiting stops once the intro is done, and then the label falls back to the
                // watermark position.
                if(!rowReady&&!seat.Bar.m_introDone&&seat.Label==null){
                  State(seat,i,"waiting-button-row");continue;   // not yet anchored; retry next frame
                }
                if(seat.Label==null)Attach(seat,watermark,i);
                var label=seat.Label;var current=label.rectTransform;
                if(seat.Rendered!=seat.Text){
                    var shown=FieldTerminalTheme.Format(seat.Text,i,seat.Bot);
                    label.text=shown;
                    var preferred=label.GetPreferredValues(shown);
                    // The label is sized to its preferred text size plus Pad on each side.
                    // Preferred 120×20 with Pad 4 gives 128×28, with 1 as the minimum text size.
                    current.sizeDelta=new(Math.Max(1,preferred.x)+2*FieldTerminalTheme.Pad,Math.Max(1,preferred.y)+2*FieldTerminalTheme.Pad);
                    label.margin=new(FieldTerminalTheme.Pad,FieldTerminalTheme.Pad,FieldTerminalTheme.Pad,FieldTerminalTheme.Pad);
                    var lineSize=current.sizeDelta;
                    seat.Plate.localScale=new(lineSize.x,lineSize.y,1);
                    // The plate is scaled to the label size and centred at half of it, so it
                    // covers the rect that extends from the bottom-left pivot.
                    seat.Plate.localPosition=new(lineSize.x/2,lineSize.y/2,0);
                    seat.Rendered=seat.Text;
                }
                if(rowReady){
                    var worldPoint=controlTransform.TransformPoint(new(controlRect.xMin,controlRect.yMax,controlScale));
                    // The point is converted into seat-root space, which is the label's parent
                    // space.
                    var inRow=seat.Root.InverseTransformPoint(worldPoint);
                    // Lift by two screen pixels when the camera can measure them,
                    // otherwise by two local units.
                    var lift=2f;
                    if(camera!=null){
                        var screenBasis=camera.WorldToScreenPoint(worldPoint);
                        var screenUp=camera.WorldToScreenPoint(
                            seat.Root.TransformPoint(inRow+Vector3.up));
                        // Gives screen pixels per local unit upward; at 4 pixels per unit, the
                        // lift becomes 0.5 units.
                        var screenPixel=screenUp.y-screenBasis.y;
                        // The measured lift is used only when the point is in front of the camera
                        // and the measure is finite and positive.
                        if(screenBasis.z>0&&float.IsFinite(screenPixel)&&screenPixel>0.001f)
                            lift=2/screenPixel;
                    }
                    current.localPosition=new(inRow.x,inRow.y+lift,inRow.z);
                    seat.HadChip=true;
                }else if(!seat.HadChip&&watermark!=null)current.localPosition=HikariaLoadoutAnchor.Fallback(watermark,current);
                if(!label.gameObject.activeSelf)label.gameObject.SetActive(true);
                var readPath=rowReady?"native-tmp/compare-row":seat.HadChip?"native-tmp/retained-row":
                  "native-tmp/reference-row";
                if(seat.State!=readPath){
                  // The mesh is updated first so the logged character count reflects the current
                  // text.
                  label.ForceMeshUpdate(false,false);
                  Plugin.Logger.LogDebug(
                    $"[槽位网络] 第{i+1}栏 {readPath} glyphs={label.textInfo.characterCount} "+
                    $"active={label.gameObject.activeInHierarchy}");
                  seat.State=readPath;
                }
            }catch(Exception exception){Warn(seat,i,"native-tmp",exception);}
        }
    }
}
