MODULE MainModule
  CONST robtarget pHome := [[500,0,600],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]];

  PROC main()
    MoveJ pHome, v1000, z50, tool0;
    Pick;
    Place;
    WaitTime 0.5;
  ENDPROC
ENDMODULE
