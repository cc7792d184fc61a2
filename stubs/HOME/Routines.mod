MODULE Routines
  CONST robtarget pPick := [[600,-200,300],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
  CONST robtarget pPlace := [[600,200,300],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]];

  PROC Pick()
    MoveL pPick, v500, fine, tool0;
    SetDO doGripper, 1;
  ENDPROC

  PROC Place()
    MoveL pPlace, v500, fine, tool0;
    SetDO doGripper, 0;
  ENDPROC
ENDMODULE
